/*
 * Renders error pages and records client-side script errors. Index looks up a message by key in
 * the OnlineBase error-message resources and chooses the EULA flag and layout by whether a user is
 * logged in. It then sets the response status. NotFound passes a fixed key and 404 to Index. The
 * two logging actions raise exceptions through Elmah's error signal for the current request.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace SharedWorkspace.Controllers
{
    public class ErrorController : Controller
    {
        //
        // GET: /Error/

        public ActionResult Index(string Id = null, int code = 400)
        {
            // Default message used when no resource key is given.
            string message = OnlineBase.Resources.Language.ErrorMessages.Unknown_error_occurred; ;
            if (Id != null)
            {
                var webAssembly = System.Reflection.Assembly.Load("OnlineBase");
                var rm = new System.Resources.ResourceManager("OnlineBase.Resources.Language.ErrorMessages", webAssembly);
                // The Id is used as the resource key. ResourceManager.GetString returns null for a
                // key it does not find, which replaces the default message.
                message = rm.GetString(Id);
            }
            ViewBag.message = message;

            if (LicenseBase.Db.Action.UserLogin.CurrentUser != null &&
                LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser != null)
            {
                ViewBag.acceptedeula = LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            }
            else
            {
                // Without a user record there is no EULA state to read, so the flag is set to
                // true.
                ViewBag.acceptedeula = true;
            }

            if (LicenseBase.Db.Action.UserLogin.CurrentUser == null)
            {
                // Chooses the layout only by whether CurrentUser is null, so a user object with a
                // null DbUser still gets the normal layout.
                ViewBag.layout = "~/Views/Shared/_LayoutErrorNotLoggedIn.cshtml";

            }
            else
            {
                ViewBag.layout = "~/Views/Shared/_Layout.cshtml";
            }

            Response.StatusCode = code;
            // Stops IIS from replacing this response body with its own custom error page for the
            // status code.
            Response.TrySkipIisCustomErrors = true;
            return View("Index");
        }

        public ActionResult NotFound()
        {
            return Index("Page_Not_Found", 404);
        }

        /// <summary>
        /// Turns off request validation so that messages and stack traces containing markup-like
        /// characters are accepted and logged.
        /// </summary>
        [ValidateInput(false)]
        public void LogALTALIXJavaScriptError(string message, string stacktrace)
        {
            Elmah.ErrorSignal.FromCurrentContext().Raise(new Exceptions.ALTALIXJavaScriptException(message, stacktrace));
        }

        [ValidateInput(false)]
        public void LogMVOJavaScriptError(string message, string stacktrace)
        {
            var user = LicenseBase.Db.Action.UserLogin.CurrentUser; //To ensure stacktrace is not shorter than 20
            Elmah.ErrorSignal.FromCurrentContext().Raise(new Exceptions.MVOJavaScriptException(message, stacktrace));
        }
    }
}
