using System.Web;
using System.Web.Mvc;

namespace OnlineBase
{
	/// <summary>
	/// The reason for this class is that a plain HttpException will be logged by elmah,
	/// when an error should just be returned like a file not found, we don't want to spam
	/// the error log.
	/// </summary>
	public class HttpExceptionNoElmah : ActionResult
	{
		protected int StatusCode { get; set; }
		protected string StatusDescription { get; set; }

		public HttpExceptionNoElmah(int statusCode, string Description)
		{
			StatusCode = statusCode;
			StatusDescription = Description;
		}
        public override void ExecuteResult(System.Web.Mvc.ControllerContext context)
        {
            var Response = context.HttpContext.Response;
            Response.StatusCode = StatusCode;
            Response.StatusDescription = StatusDescription;
        }
    }
}
