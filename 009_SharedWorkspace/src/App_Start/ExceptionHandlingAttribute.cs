/*
 * A Web API exception filter that turns exceptions into HTTP responses by throwing
 * HttpResponseException, which replaces the failed action's response. Access-rule exceptions
 * become 403 with fixed text, and NullReferenceException becomes 500 "Object not found".
 * HttpException keeps its own code and message, and anything else becomes 500 with the exception
 * message. Every exception except HttpException is also raised to ELMAH.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http.Filters;
using Elmah;
using static OnlineBase.Security.DBAccess;

namespace SharedWorkspace.App_Start
{
    public class ExceptionHandlingAttribute : ExceptionFilterAttribute
	{
		public override void OnException(HttpActionExecutedContext context)
		{
			bool signal = true;

			var resp = new HttpResponseMessage();
			// Types are compared exactly, so a subclass of a listed exception falls through to the
			// generic 500 branch.
			Type type = context.Exception.GetType();

			if (type == typeof(DeleteNotAllowed))
			{
				resp.StatusCode = HttpStatusCode.Forbidden;
				resp.Content = new StringContent("Illegal action");
				resp.ReasonPhrase = "Exception";
			}
			else if (type == typeof(InsertNotAllowed))
			{
				resp.StatusCode = HttpStatusCode.Forbidden;
				resp.Content = new StringContent("Can't share file/folder in a shared folder");
				resp.ReasonPhrase = "Illegal action";
			}
			else if (type == typeof(NullReferenceException))
			{
				resp.StatusCode = HttpStatusCode.InternalServerError;
				resp.Content = new StringContent("Object not found");
				resp.ReasonPhrase = "Couldn't find object";
			}
			else if (type == typeof(ViewNotAllowed))
			{
				resp.StatusCode = HttpStatusCode.Forbidden;
				resp.Content = new StringContent("Access to object denied");
				resp.ReasonPhrase = "You do not have access to the giver object";
			}
			else if (type == typeof(UpdateNotAllowed))
			{
				resp.StatusCode = HttpStatusCode.Forbidden;
				resp.Content = new StringContent("Can't change object. Access denied");
				resp.ReasonPhrase = "You dont have required access";
			}
            else if(type == typeof(HttpException))
            {
                HttpException httpException = context.Exception as HttpException;
                // The exception's own status code is kept, so a 404 HttpException yields a 404
                // response.
                resp.StatusCode = (HttpStatusCode)httpException.GetHttpCode();
                resp.Content = new StringContent(httpException.Message);
                // No ReasonPhrase is set here, so the standard phrase for the status code applies.
                signal = false;
            }
			else if (type == typeof(ShareNotAllowed))
			{
				resp.StatusCode = HttpStatusCode.Forbidden;
				resp.Content = new StringContent("Can't change sharing. Access denied");
				resp.ReasonPhrase = "You dont have required access";
			}
			else
			{
				// No ReasonPhrase is set here either, and the raw exception message becomes the
				// body.
				resp.StatusCode = HttpStatusCode.InternalServerError;
				resp.Content = new StringContent(context.Exception.Message);
			}

			if(signal)
				ErrorSignal.FromCurrentContext().Raise(context.Exception);

			throw new System.Web.Http.HttpResponseException(resp);
		}
    }
}
