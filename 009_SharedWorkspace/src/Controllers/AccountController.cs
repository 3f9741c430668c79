/*
 * Serves the account pages of the workspace site: sign-in and sign-out, demo registration,
 * activation, password reset, customer merging, terms of service and purchase redirects. It also
 * has a few endpoints that run mail or file-disabling jobs only when the public URL looks like a
 * test host. Form posts that fail record their messages into ModelState through AddErrors and
 * redisplay the same view, while successful posts redirect to another action. The POST Login path
 * checks the per-user wait from UserLogin, then authorizes the credentials, loads the user, checks
 * the customer's license state and records the login before it finally calls Auth.SignIn. The data
 * work is handed to UserAction, LicenseAction, MergeAction, CustomerAction and MailAction.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
using System.IO;
using SharedWorkspace.Models;
using OnlineBase;
using OnlineBase.Models;
using Pelvilin.AltaLin.AppOverrides;
using SharedWorkspace.Attributes;
using LicenseBase.JSON;
using System.Collections.Generic;
using LicenseBase.Db.Action;
using Pelvilin.AltaLin;
using LicenseBase.Db.Model;
using Applications = OnlineBase.Models.Applications;

namespace SharedWorkspace.Controllers
{
    using Auth = Pelvilin.AltaLin.Auth;
    /// <summary>
    /// The class-level Authorize requires a signed-in user for every action not marked
    /// AllowAnonymous, such as LogOff and the two file-disabling test actions.
    /// </summary>
    [Authorize]
    [SkipLogging]
    public class AccountController : BaseController
    {
        #region Ctor
        public AccountController()
        {
        }
        #endregion
        public bool istest()
        {
            bool r1 = ALTALIXBase.ALTALIXSettings.GetPublicUrl().ToLower().Contains("http://staging.example");
            bool r2 = ALTALIXBase.ALTALIXSettings.GetPublicUrl().ToLower().Contains("localhost");
            return r1 || r2;
        }
        [AllowAnonymous]
        [HttpGet]
        public String TestMails(string email, string language)
        {
            
            if (istest())
            {
                // The reply is "Ok" whether or not the mails were sent, so it does not show which
                // mode the site is in.
                LicenseBase.Db.Action.MailAction.TestToolsMails(email, language);
            }
            return "Ok";
        }

        public String TestDisableFilesOne()
        {
            if (istest())
            {
                // Both test actions run the same job and differ only in the boolean they pass. The
                // returned lines are joined with <br> so they show one per line in a browser.
                var d = SharedWorkspace.CronJobs.SchedulerAction.DisableFilesOnExpiredAccountFast(false);
                string s = String.Join("<br>", d);
                return s;
            }
            return "Not test";
        }
        public String TestDisableFilesTwo()
        {
            if (istest())
            {
                var d = SharedWorkspace.CronJobs.SchedulerAction.DisableFilesOnExpiredAccountFast(true);
                string s = String.Join("<br>", d);
                return s;
            }
            return "Not test";
        }

        [AllowAnonymous]
        [HttpGet]
        public ActionResult termsofservice()
        {
            // GetLan gets the path of the base template, and the id it returns is put between the
            // base name and the extension to pick a language-specific variant of the view.
            var id = LanguageController.GetLan(OnlineBase.Settings.FileRoot + "Views/Account/termsofservice.cshtml");
            var viewname = "~/Views/Account/termsofservice" + id + ".cshtml";
            return View(viewname);
        }

        [AllowAnonymous]
        [HttpGet]
        public ActionResult demo_create_account(String serial = null, String appid = null)
        {
            // The serial and app id from the query string go into the model so the registration
            // form can post them back.
            var m = new RegisterViewModel() { Serial = serial, Appid = appid }; 
            return View(m);
        }

        [AllowAnonymous]
        [HttpGet]
        public ActionResult Activate(Guid? userid)
        {
            // A missing userid skips activation but still renders the same view.
            if (userid != null)
            {
                UserAction ua = new UserAction(userid.Value);
                ua.ActivateUser(true);
            }

            return View();
        }


        [AllowAnonymous]
        [HttpGet]
        public ActionResult BuyALTALIX(Guid? customerid)
        {
            try
            {
                // Without a customer id, the action redirects to Error/NotFound and never builds a
                // purchase link.
                if (customerid == null)
                    return RedirectToAction("NotFound", "Error");

                // The customer id is added as the internalcustomer query parameter to the
                // localized buy-page URL before GenerateUserSessionUrl turns it into the redirect
                // target.
                string url = CleverbridgeActionNew.GenerateUserSessionUrl(Resources.Language.Resources.ALTALIX_Buy_page_Url + "?internalcustomer=" + customerid.Value);
                return Redirect(url);

            }
            catch (Exception)
            {
                // The configured error addresses are mailed and the exception is rethrown, so the
                // normal error handling still sees it.
                MailAction.SendErrorEmail(Settings.GetSetting("CleverbridgeErrorEmails"), "An error has occured in the BuyALTALIX action");
                throw;
            }
        }

        [AllowAnonymous]
        [HttpGet]
        public RedirectResult PurchaseMVO(string redirecturl, Guid? customerid = null, string _ga=null)
        {

            try
            {

                // A null id becomes Guid.Empty here, and the later check replaces Guid.Empty with
                // a new Guid. So a caller who sends no id and one who sends an empty id both get a
                // fresh internalcustomer value.
                if (customerid == null)
                    customerid = Guid.Empty;

                // The 404 thrown here also goes through the catch block below, so an empty
                // redirecturl produces an error mail before the exception is rethrown.
                if (string.IsNullOrEmpty(redirecturl))
                    throw new HttpException(404, "File not found");
                
                if (customerid.Value == Guid.Empty)
                    customerid = Guid.NewGuid();

                string url = CleverbridgeActionNew.GenerateUserSessionUrl(redirecturl + "?internalcustomer=" + customerid.Value);
                if (_ga != null)
                {
                    // The _ga value is added to the URL exactly as GenerateUserSessionUrl returned
                    // it.
                    url = url + "?_ga=" + _ga;
                    
                }
                return Redirect(url);

            }
            catch (Exception e)
            {
                // The error mail holds the URL that was being built, the exception message and the
                // referrer. The referrer is an empty string when the request had none.
                var refferer = Request.UrlReferrer != null ? Request.UrlReferrer.ToString() : "";
                var URLinfo = redirecturl + "?internalcustomer=" + customerid.Value;
                var test = Settings.GetSetting("CleverbridgeErrorEmails");
                var test2 = "An error has occured in the PurchaseMVO action. Url: '" + URLinfo +
                "' Error: " + e.Message + " Referer: " + refferer;
                MailAction.SendErrorEmail(test, test2);
                throw;
            }
        }

        [AllowAnonymous]
        [HttpPost]
        public ActionResult demo_create_account(RegisterViewModel newuser)
        {

            // Refusing the EULA adds a localized error and returns the view without a model, so
            // the form fields are not refilled.
            if (newuser.AcceptEULA == false)
            {
                IdentityResult result = new IdentityResult(new String[] { OnlineBase.Resources.Language.ErrorMessages.Must_accept_eula });
                AddErrors(result);

                return View();
            }

            // A password mismatch throws here instead of adding a model error, so the form is not
            // redisplayed.
            if (newuser.ConfirmPassword != newuser.Password)
            {
                throw new HttpRequestValidationException(SharedWorkspace.Resources.Language.TS.The_supplied_passwords_does_not_match);
            }

            // The absolute URL of the Activate action, using the current request scheme, is passed
            // to CreateDemo.
            string activationlink = Url.Action("Activate", "Account", null, Request.Url.Scheme);

            try
            {
                // The demo is created with Applications.None and the current thread culture. The
                // returned user is cast to JSONUser to read its id and record that the user
                // accepted the EULA.
                var user = LicenseAction.CreateDemo(newuser.Email, newuser.Password, newuser.Name, activationlink, Applications.None, true, null, System.Threading.Thread.CurrentThread.CurrentCulture.ToString());

                new UserAction((user as JSONUser).UserId).AcceptSWSEULA();
            }
            catch (System.Exception e)
            {
                // AlreadyHasLicenseForApp and UserAlreadyExists each map to their own message and
                // redisplay the form.
                if (e is LicenseAction.AlreadyHasLicenseForApp)
                {
                    IdentityResult result = new IdentityResult(new String[] { OnlineBase.Resources.Language.ErrorMessages.User_already_exist });
                    AddErrors(result);

                    return View();
                }
                else if (e is LicenseAction.UserAlreadyExists)
                {
                    // This message tells the user that the credentials of their existing account
                    // also work here.
                    IdentityResult result = new IdentityResult(new String[] { @"We have detected that you already have an account on [mindviewonline.example] This account can be used to log in to Shared Workspace as well, so please use your credentials for MindView Online here. If you have forgotton your password, you can request a new password by clicking on 'forgot password'" });
                    AddErrors(result);

                    return View();
                }
            }
            return RedirectToAction("AnEmailHasBeenSent");
        }

        [AllowAnonymous]
        [HttpGet]
        public ActionResult UnknowMergeId()
        {
            return View();
        }

        [AllowAnonymous]
        [HttpGet]
        public ActionResult MergeCustomers(Guid mergeid)
        {
            // When no invite matches the merge id, the user is sent to the UnknowMergeId page.
            var invitation = new MergeAction(mergeid);

            if (invitation.Invite == null)
            {
                return RedirectToAction("UnknowMergeId");
            }

            // The customer name and the merge id go into ViewBag for the confirmation form.
            ViewBag.customername = new CustomerAction(invitation.Invite.Customer_Id).Customer.Name;
            ViewBag.mergeid = mergeid;

            return View();
        }

        [AllowAnonymous]
        [HttpPost]
        public ActionResult MergeCustomers(MergeCustomerModel model)
        {
            try
            {
                // The merge needs the password from the form. The message of any exception is
                // shown to the user on the redisplayed form.
                new MergeAction(model.MergeId).MergeCustomers(model.Password);

                return RedirectToAction("MergeComplete");
            }
            catch (Exception e)
            {
                // The invite is loaded again to rebuild the same ViewBag values as the GET action,
                // so the redisplayed form matches it.
                var invitation = new MergeAction(model.MergeId);
                ViewBag.customername = new CustomerAction(invitation.Invite.Customer_Id).Customer.Name;
                ViewBag.mergeid = model.MergeId;

                IdentityResult result = new IdentityResult(new String[] { e.Message });
                AddErrors(result);

                return View();
            }
        }

        [AllowAnonymous]
        [HttpGet]
        public ActionResult MergeComplete()
        {
            return View();
        }

        [AllowAnonymous]
        [HttpGet]
        public ActionResult ResetPassword(Guid? guid)
        {
            if (guid == null)
            {
                // Without a reset id, the user goes to Login with an empty ReturnUrl.
                return RedirectToAction("Login", new { ReturnUrl = "" });
            }

            ResetPasswordModel model = new ResetPasswordModel();
            model.Id = guid.Value;

            return View(model);
        }
        public Boolean IsLoggedIn()
        { 
            return true;
        }

       

        [AllowAnonymous]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ResetPassword(ResetPasswordModel model)
        {
            try
            {
                // Unlike in demo registration, this mismatch is thrown inside the try block. It is
                // caught below as HttpRequestValidationException and shown as a model error.
                if (model.ConfirmPassword != model.NewPassword)
                {
                    throw new HttpRequestValidationException(SharedWorkspace.Resources.Language.TS.The_supplied_passwords_does_not_match);
                }

                // ResetPassword returns the user's email. The email is used to load the user and
                // send them a notice that only the Password setting changed.
                string email = UserAction.ResetPassword(model.Id, model.NewPassword);
                List<UserSettings> settings = new List<UserSettings>();
                settings.Add(UserSettings.Password);
                MailAction.SendUserSettingsChanged(UserAction.Get(email), settings, Applications.ALTALIX);

                return RedirectToAction("Login", new { ReturnUrl = "" });
            }
            catch (Exception e)
            {
                // Both mapped exception types add their own message as a model-level error.
                if (e is UserAction.PasswordResetNotFound)
                {
                    IdentityResult result = new IdentityResult(new String[] { e.Message });
                    AddErrors(result);
                }
                else if (e is HttpRequestValidationException)
                {
                    IdentityResult result = new IdentityResult(new String[] { e.Message });
                    AddErrors(result);
                }
            }

            // This is reached only after an exception. The model, with its Id, is redisplayed so
            // the user can try again.
            return View(model);
        }

        [AllowAnonymous]
        public ActionResult Buy()
        {
            return View();
        }

        [AllowAnonymous]
        public ActionResult RetrievePassword()
        {
            // When an AD configuration exists, the AD-specific retrieval view is shown instead.
            if (LicenseBase.Security.ADConfig.GetThis() != null)
            {
                return View("RetrievePasswordAD");
            }

            return View();
        }

        [AllowAnonymous]
        public ActionResult AnEmailHasBeenSent()
        {
            return View();
        }

        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public ActionResult RetrievePassword(LoginViewModel model)
        {
            var urlHelpers = new UrlHelper(this.ControllerContext.RequestContext);
            // The absolute ResetPassword URL is given to CreateTempLoginUrl along with the entered
            // name. The redirect that follows is the same for any name.
            string action = Url.Action("ResetPassword", "Account", null, Request.Url.Scheme);
            UserLogin.CreateTempLoginUrl(model.UserName, action, Applications.ALTALIX);
            return RedirectToAction("AnEmailHasBeenSent", "Account");
        }

        /// <summary>
        /// A zero duration with NoStore keeps the login page out of the cache on every request.
        /// </summary>
        [AllowAnonymous]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public ActionResult Login(string returnUrl)
        {
            // A wait of 0 means the view shows no lockout countdown.
            ViewBag.wait = 0;
            ViewBag.ReturnUrl = returnUrl;
            ViewBag.IsLocalInstallation = true;
            return View();
        }

        [AllowAnonymous]
        [HttpPost]
        public ActionResult LoginPublicMaps(string username, string password)
        {
            bool success = false;
            try
            {
                // Any exception from SignIn counts as a failure. The caller gets plain text: "ok",
                // or "Not allowed" with status 403.
                success = Auth.SignIn(username, password);
            }
            catch (Exception)
            {
                success = false;
            }

            if (success)
            {
                return Content("ok");
            }
            else
            {
                Response.StatusCode = 403;
                return Content("Not allowed");
            }
        }

        public string ToHtml(string viewToRender, ViewDataDictionary viewData, ControllerContext controllerContext)
        {
            // The view is found by name and rendered into a StringWriter with the given view data
            // and the controller's TempData. The view is then released back to its engine and the
            // markup is returned.
            ViewEngineResult result = ViewEngines.Engines.FindView(controllerContext, viewToRender, null);

            using (StringWriter writer = new StringWriter())
            {
                ViewContext vc = new ViewContext(controllerContext, result.View, viewData, controllerContext.Controller.TempData, writer);
                result.View.Render(vc, writer);
                result.ViewEngine.ReleaseView(controllerContext, result.View);
                return writer.ToString();
            }
        }


        //
        // POST: /Account/Login
        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public ActionResult Login(LoginViewModel model, string returnUrl)
        {
            // The user name is lower-cased before the lockout lookup, authorization and
            // failed-login recording, so all of them see the same name whatever case was typed.
            model.UserName = model.UserName.ToLower();

            // A returnUrl that is not local is dropped, so the redirect after login stays on this
            // site.
            if (!string.IsNullOrEmpty(returnUrl) && !Url.IsLocalUrl(returnUrl))
            {
                returnUrl = null;
            }

            ViewBag.wait = 0;
            ViewBag.IsLocalInstallation = true;

            // A positive wait redisplays the form with a countdown, and the credentials are not
            // checked at all.
            int wait = UserLogin.GetSecondsToNextLoginAttempt(model.UserName);
            if (wait > 0)
            {
                ViewBag.wait = wait;
                return View(model);
            }

            string useridStr = null;
            try
            {
                // AuthorizeUser returns the user id as a string through its out parameter, and the
                // string is then parsed as a Guid.
                bool loggedIn = Auth.AuthorizeUser(model.UserName, model.Password, model.AppId, out useridStr);
                if (loggedIn)
                {
                    DbUser user = LicenseBase.Db.Action.UserAction.Get(new Guid(useridStr));

                    // A missing or inactive user gets the not-activated message even with a
                    // correct password, and no failed login is recorded.
                    if (user == null || !user.Active)
                    {
                        IdentityResult result = new IdentityResult(new String[] { Resources.Language.Resources.User_not_activated });
                        AddErrors(result);

                        return View(model);
                    }

                    // The successful login is recorded and the user's language is set to the
                    // current culture before the license check.
                    UserLogin.UserSuccessLogin(user.Email, user);
                    new UserAction(user).SetLanguage(System.Threading.Thread.CurrentThread.CurrentCulture.Name);


                    // The block is entered when the customer holds the license but this user has
                    // no access. A non-admin is stopped with the expired message. An admin is sent
                    // to CustomerAccount/Index, which replaces any returnUrl.
                    if (new CustomerAction(user.Customer_Id).HasALTALIXLicense() && !new UserAction(user).HasAccessToSW())
                    {
                        if (!user.Admin)
                        {
                            IdentityResult result = new IdentityResult(new String[] { Resources.Language.Resources.License_is_expired });
                            AddErrors(result);

                            return View(model);
                        }
                        returnUrl = Url.Action("Index", "CustomerAccount", new
                        {
                        }, Request.Url.Scheme);
                    }

                    // Sign-in happens only after all checks pass. It passes RememberMe and the
                    // "SWWebsite" value.
                    Auth.SignIn(model.UserName,model.Password ,model.RememberMe, "SWWebsite");

                    // The target is the checked returnUrl, or the admin's account page when that
                    // replaced it. Otherwise the user goes to Home/Index.
                    if (!string.IsNullOrEmpty(returnUrl))
                    {
                        return Redirect(returnUrl);
                    }
                    return RedirectToAction("Index", "Home");
                }
                else
                {
                    // Wrong credentials and an AuthException both record a failed login. These
                    // records feed the wait returned by GetSecondsToNextLoginAttempt.
                    UserLogin.UserFailedLogin(model.UserName);
                    IdentityResult result = new IdentityResult(new String[] { Resources.Language.Resources.Wrong_email_or_password });
                    AddErrors(result);
                }
            }
            catch (AuthException)
            {
                UserLogin.UserFailedLogin(model.UserName);
                IdentityResult result = new IdentityResult(new String[] { Resources.Language.Resources.Wrong_email_or_password });
                AddErrors(result);
            }

            // If we got this far, something failed, redisplay form
            return View(model);
        }

        private ActionResult AjaxNotAuth()
        {
            // Gives a 401 status with an empty body. Being private, this method is not exposed as
            // an action.
            Response.StatusCode = 401;

            return Content("");
        }

        [AllowAnonymous]
        public String AreWeOnline()
        {
            // Always answers "0" to any caller.
            return "0";
        }

        [HttpPost]
        public ActionResult LogOff()
        {
            // Sign-out is accepted only by POST, and afterwards the user is redirected to Login.
            Auth.SignOut();

            return RedirectToAction("Login", "Account");
        }

        private void AddErrors(IdentityResult result)
        {
            // Each message is added under the empty key. MVC treats that as a model-level error,
            // which the validation summary displays rather than any single field.
            foreach (var error in result.Errors)
            {
                ModelState.AddModelError("", error);
            }
        }
    }
}
