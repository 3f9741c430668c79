/*
 * Two authorize filters, one for MVC and one for Web API, keep the base 401 handling but add a
 * plain "Unauthorized" body and a NoRedirect: 1 header that callers can check.
 */
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Mvc;

namespace Pelvilin.AltaLin.Attributes
{
    public class AuthorizeNoRedirectAttribute : System.Web.Mvc.AuthorizeAttribute
    {
        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            base.HandleUnauthorizedRequest(filterContext);
            filterContext.HttpContext.Response.Write("Unauthorized");
            filterContext.HttpContext.Response.Headers.Add("NoRedirect", "1");
        }
    }

    public class ApiAuthorizeAttribute : System.Web.Http.AuthorizeAttribute
    {
        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            base.HandleUnauthorizedRequest(actionContext);
            // Assigned after the base call, so it replaces whatever response the base set; the
            // header is added afterwards because it must go on this new message.
            actionContext.Response = new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized)
            {
                Content = new StringContent("Unauthorized")
            };
            actionContext.Response.Headers.Add("NoRedirect", "1");
        }
    }
}
