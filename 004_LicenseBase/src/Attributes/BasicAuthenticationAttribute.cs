/*
 * An MVC action filter that runs the action only when the HTTP Basic Authorization header carries
 * the username and password read from settings at construction. Any other request gets a
 * WWW-Authenticate challenge and a 401 result, with the forms-authentication redirect turned off
 * so the client receives the 401 itself.
 */
using OnlineBase;
using System;
using System.Text;
using System.Web;
using System.Web.Mvc;

namespace LicenseBase.Attributes
{
    public class BasicAuthenticationAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// Realm text sent in the challenge; when null, a fixed default realm is used instead.
        /// </summary>
        public string BasicRealm { get; set; }
        protected string Username { get; set; }
        protected string Password { get; set; }



        public BasicAuthenticationAttribute()
        {
            Username = Settings.GetSetting("CleverbridgeIncomingUsername");
            Password = Settings.GetSetting("CleverbridgeIncomingPassword");
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var req = filterContext.HttpContext.Request;
            var auth = req.Headers["Authorization"];
            if (!String.IsNullOrEmpty(auth) && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string[] cred;
                try
                {
                    // Skips the six characters of "Basic ", decodes the rest as ASCII and splits
                    // on ':', so "name:secret" gives two parts.
                    cred = System.Text.ASCIIEncoding.ASCII.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':');
                }
                catch (FormatException)
                {
                    // Invalid Base64 yields an empty array, which fails the length check and ends
                    // in the challenge.
                    cred = new string[0];
                }

                if (cred.Length >= 2)
                {
                    var user = new { Name = cred[0], Pass = cred[1] };

                    if (user.Name == Username && user.Pass == Password)
                    {
                        // Returning without setting Result lets the action run.
                        return;
                    }
                }

            }

            filterContext.HttpContext.Response.AddHeader("WWW-Authenticate", String.Format("Basic realm=\"{0}\"", BasicRealm ?? "Ryadel"));
            try { // read-only under Mono's host: the response then asks the cookie provider for no redirect
                filterContext.HttpContext.Request.Headers.Add("X-Requested-With", "XMLHttpRequest");
            } catch (PlatformNotSupportedException) { filterContext.HttpContext.Response.Headers.Add("NoRedirect", "1"); }
            filterContext.HttpContext.Response.SuppressFormsAuthenticationRedirect = true;
            filterContext.Result = new HttpUnauthorizedResult();
        }
    }
}
