/*
 * Handles sign-in through external identity providers over OWIN. Each entry action stores its
 * parameters in ExternalLoginProps and returns a ChallengeResult. That result starts the provider
 * challenge with a callback URL built from those props. The callback reads the external login info
 * and maps it to a local user: it finds, links, creates a demo account, or activates a purchase.
 * It ends in SignInUserResult, which issues a single-use token and redirects to the return URL.
 * The association actions link or unlink a provider for the logged-in user and send a
 * settings-changed mail. Failures are reported as an Error query parameter on the return URL.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Pelvilin.AltaLin;
using Microsoft.Owin.Security.OpenIdConnect;
using Owin;
using OnlineBase.Models;
using Applications = OnlineBase.Models.Applications;

namespace SharedWorkspace.Controllers
{
    /// <summary>
    /// An MVC result that hands the request to the OWIN authentication middleware as a challenge
    /// for the named provider. After the provider round trip, the user returns to RedirectUri.
    /// </summary>
    public class ChallengeResult : HttpUnauthorizedResult
    {
        public ChallengeResult(string provider, string redirectUri)
        {
            this.LoginProvider = provider;
            this.RedirectUri = redirectUri;
        }

        public string LoginProvider { get; set; }
        public string RedirectUri { get; set; }

        public override void ExecuteResult(ControllerContext context)
        {
            var properties = new AuthenticationProperties() {RedirectUri = RedirectUri};
            // Keeps forms authentication from turning the 401 into a redirect to its own login
            // page, so the OWIN challenge redirect to the provider is sent instead.
            context.HttpContext.Response.SuppressFormsAuthenticationRedirect = true;
            context.HttpContext.GetOwinContext().Authentication.Challenge(properties, LoginProvider);
        }
    }

    /// <summary>
    /// Carries state across the provider round trip. Url.Action writes these properties into the
    /// callback URL's query string, and model binding rebuilds the object in the callback action.
    /// </summary>
    public class ExternalLoginProps
    {
        public string ReturnUrl { get; set; }
        public string Id { get; set; }
        public string AppId { get; set; }

        public string Purpose { get; set; }
        public string Provider { get; set; }
        public Guid CustomerId { get; set; }
        public string CreateAccount { get; set; }

    }

    public class ExternalLoginController : Controller
    {

        public ActionResult Login(string provider, string ReturnUrl,string appId)
        {
            ExternalLoginProps props = new ExternalLoginProps();
            props.ReturnUrl = ReturnUrl;
            props.AppId = appId;
            props.Provider = provider;
             
            var auth = base.Request.GetOwinContext().Authentication;
            var enumerable = auth.GetExternalAuthenticationTypes();

            // The props become route values of the callback URL. Only properties set here, plus
            // CustomerId, which is a non-nullable Guid, come back in the callback.
            return new ChallengeResult(provider, Url.Action("LoginCallback", props));
        }

        public ActionResult LoginCallback(ExternalLoginProps props)
        {
            // A null result means no external identity came back from the provider, so the user is
            // sent back with UnknownUser.
            var info = HttpContext.GetOwinContext().Authentication.GetExternalLoginInfo();
            if (info == null)
            {
                // The error is added with "?", so ReturnUrl is expected to have no query string.
                // For example, "app/login" becomes "app/login?Error=UnknownUser".
                return Redirect(props.ReturnUrl + "?Error=UnknownUser");
            }

            //Fix auth with devicie performs as a OpenIDConnect
            if (info.Login.LoginProvider.Contains("https://login.microsoftonline.com"))
            {
                // The provider name is changed before the lookup below, so logins stored under
                // "OpenIdConnect" are matched.
                info.Login.LoginProvider = "OpenIdConnect";
            }

            //Check for existing logins
            var user = UserLogin.GetUserByExternalLogin(info.Login.LoginProvider, info.Login.ProviderKey);
            if (user == null)
            {
                // Falls back to an email match only when the provider gave an email. A matching
                // account gets this external login linked, so later sign-ins succeed at the lookup
                // above.
                if (!String.IsNullOrEmpty(info.Email))
                {
                    //Email already known -> create new login for this user
                    user = UserAction.Get(info.Email);
                    if (user != null)
                    {
                        //Check to add MVO demo license if needed
                        if (!new UserAction(user.Id).HasAccessToMVO())
                        {
                            // When the user has no MVO access, a demo license is added to the
                            // user's customer and then assigned to the user.
                            var customer = new CustomerAction(user.Customer_Id);
                            var license = customer.AddMVODemoLicense();
                            new LicenseAction(license.Id).AssignUserToLicense(user.Id);
                        }
                        ExternalLoginAction.CreateExternalLogin(user.Id, info);
                    }
                }

            }

            //Check to login or not (no user -> no login)
            if (user == null)
            {
                // This flow creates no account. A provider identity with no link and no matching
                // email ends here.
                return Redirect(props.ReturnUrl + "?Error=UnknownUser");
            }

            // SignInUserResult parses props.Id back into a Guid, so it must be set before that
            // call.
            props.Id = user.Id.ToString();
            return SignInUserResult(props);
        }
        #region CreateDemo Login
        public ActionResult CreateDemo(string provider, string ReturnUrl, string purpose, string appid)
        {
            ExternalLoginProps props = new ExternalLoginProps();
            // Line breaks are removed from ReturnUrl before it is stored in props and later used
            // in redirect URLs.
            props.ReturnUrl = ReturnUrl.Replace("\n", "").Replace("\r", ""); 
            props.Purpose = purpose;
            props.AppId = appid;
            // A non-null CreateAccount makes SignInUserResult add createaccount=demo and the
            // provider to the final redirect.
            props.CreateAccount = "demo";
            props.Provider = provider;
           
            return new ChallengeResult(provider, Url.Action("CreateDemoCallback", props));
        }

        public ActionResult CreateDemoCallback(ExternalLoginProps props)
        {
            // Cleaned again because props are rebuilt from the callback query string, not taken
            // from CreateDemo.
            props.ReturnUrl = props.ReturnUrl.Replace("\n", "").Replace("\r", ""); 
            var info = HttpContext.GetOwinContext().Authentication.GetExternalLoginInfo();
            if (info == null)
            {
                var redirect =  props.ReturnUrl + "?Error=UnknownUser";
                // If building the redirect throws, the target URL is logged through Elmah with the
                // original exception, and the exception is rethrown.
                try
                {
                    return Redirect(redirect);
                }
                catch (Exception ex)
                {
                    OnlineBase.ElmahEx.Log(new Exception(redirect, ex));
                    throw;
                }
               
            }

            //Fix auth with devicie performs as a OpenIDConnect
            if (info.Login.LoginProvider.Contains("https://login.microsoftonline.com"))
            {
                info.Login.LoginProvider = "OpenIdConnect";
            }


            //Check for existing logins
            var user = UserLogin.GetUserByExternalLogin(info.Login.LoginProvider, info.Login.ProviderKey);
            
            if (user != null)
            {
                //Check to add MVO demo license if needed
                if (!new UserAction(user.Id).HasAccessToMVO())
                {
                    var customer = new CustomerAction(user.Customer_Id);
                    var license = customer.AddMVODemoLicense();
                    new LicenseAction(license.Id).AssignUserToLicense(user.Id);
                }
            }
            else
            {
                //No (valid) user found, create custom demo account and login
                try
                {
                    // Creates a demo account for MVO with the provider's email and default user
                    // name, a new random Guid string as the second argument, the stated purpose
                    // and the current culture name. The new login is then linked to it.
                    var jsonUser = LicenseAction.CreateDemo(info.Email, Guid.NewGuid().ToString(), info.DefaultUserName, null,
                        OnlineBase.Models.Applications.MVO, false, props.Purpose, Thread.CurrentThread.CurrentCulture.ToString());

                    user = UserAction.Get(jsonUser.UserId);
                    ExternalLoginAction.CreateExternalLogin(user.Id, info);
                }
                catch (LicenseAction.AlreadyHasLicenseForApp aalfa)
                {
                    //user already exists
                    user = UserAction.Get(info.Email);
                    ExternalLoginAction.CreateExternalLogin(user.Id, info);
                }
                catch (Exception ex)
                {
                    // Other failures go to the account-creation page under ReturnUrl, so ReturnUrl
                    // is expected to end with "/". For example, "site/" becomes
                    // "site/Account/CreateAccount?Error=UnknownError&ErrorText=<message>".
                    var redirect = props.ReturnUrl + "Account/CreateAccount";
                    redirect = redirect + "?Error=UnknownError&ErrorText=" + ex.Message.Replace("\n", "").Replace("\r", "");
                    try
                    {
                        return Redirect(redirect);
                    }
                    catch (Exception rex)
                    {
                        OnlineBase.ElmahEx.Log(new Exception(redirect, rex));
                        throw;
                    }
                    
                }
            }

            //Auto accept for MVO app, and login
            new UserAction(user.Id).AcceptMVOEULA();
            props.Id = user.Id.ToString();
            return SignInUserResult(props);



        }
        #endregion
        #region cleverbridge Activation
        public ActionResult ActivateCBPurchase(string provider, Guid Customerid, string appid, string ReturnUrl = "")
        {

            ExternalLoginProps props = new ExternalLoginProps();
            props.ReturnUrl = ReturnUrl;
            props.CustomerId = Customerid;
            props.AppId = appid;
            // Marks the final redirect with createaccount=cleverbridge through SignInUserResult.
            props.CreateAccount = "cleverbridge";
            props.Provider = provider;
            
            return new ChallengeResult(provider, Url.Action("ActivateCBPurchaseCallback", props));
        }

        public ActionResult ActivateCBPurchaseCallback(ExternalLoginProps props)
        {
            var info = HttpContext.GetOwinContext().Authentication.GetExternalLoginInfo();
            if (info == null)
            {
                return Redirect(props.ReturnUrl + "?Error=UnknownUser");
            }

            // Unlike the other callbacks, this one does not rename the provider before the lookup.
            // The user may be null here.
            var user = UserLogin.GetUserByExternalLogin(info.Login.LoginProvider, info.Login.ProviderKey);

            try
            {
                var jsonUser = ExternalLoginAction.HandleCBActivation(user, info, props.CustomerId);

                if (user == null)
                {
                    // A user with no existing link gets the external login attached to the user id
                    // returned by the activation.
                    ExternalLoginAction.CreateExternalLogin(jsonUser.UserId, info);
                }
                user = UserAction.Get(jsonUser.UserId);
                
            }
            catch (Exception ex)
            {
                // Builds "<ReturnUrl>account/ActivateCB?customerid=<id>&Error=<code>". Known
                // exception types map to their own codes, and any other exception maps to
                // unknownerror.
                string redirect = props.ReturnUrl;
                redirect += "account/ActivateCB?customerid=" + props.CustomerId.ToString();
                if (ex is CustomerAction.UnknownCustomer)
                {
                    redirect += "&Error=unknowncustomer";
                }
                else if (ex is CustomerAction.AlreadyActive)
                {
                    redirect += "&Error=alreadyactive";
                }
                else if (ex is MergeAction.UserAlreadyOnSameCustomer)
                {
                    redirect += "&Error=useralreadyoncustomer";
                }
                else if (ex is MergeAction.NoInviteFromCurrentAccount)
                {
                    redirect += "&Error=haslicense";
                }
                else
                {
                    redirect += "&Error=unknownerror";
                }

                return Redirect(redirect);
            }

            new UserAction(user).AcceptMVOEULA();
            props.Id = user.Id.ToString();
            return SignInUserResult(props);
        }
        #endregion
        #region Associate NTLM/Azure/CB
        /// <summary>
        /// Requires a signed-in user, because props.Id is read from CurrentUser.
        /// </summary>
        [Authorize()]
        public ActionResult AssociateAccount(string provider, string ReturnUrl = "")
        {
            ExternalLoginProps props = new ExternalLoginProps();
            props.ReturnUrl = ReturnUrl;
            props.Id = UserLogin.CurrentUser.Id.ToString();
            props.CreateAccount = "cleverbridge";

            return new ChallengeResult(provider, Url.Action("AssociateAccountCallback", props));
        }

        public ActionResult AssociateAccountCallback(ExternalLoginProps props)
        {
            var info = HttpContext.GetOwinContext().Authentication.GetExternalLoginInfo();

            if (info == null)
            {
                return Redirect(props.ReturnUrl + "?Error=UnknownUser");
            }

            //Fix auth with devicie performs as a OpenIDConnect
            if (info.Login.LoginProvider.Contains("https://login.microsoftonline.com"))
            {
                info.Login.LoginProvider = "OpenIdConnect";
            }

            // The callback has no Authorize attribute, so it checks for a current user itself.
            var currentUser = UserLogin.CurrentUser;
            if (currentUser == null)
            {
                return Redirect(props.ReturnUrl + "?Error=UnknownUser");
            }

            Guid guid = currentUser.Id;

            //Check for existing logins
            var extLogin = ExternalLoginAction.GetExternalLogin(guid, info.Login.LoginProvider);
            // Any existing login for the same provider is deleted first, so the new identity
            // replaces it and the user keeps one login per provider.
            if (extLogin != null)
            {
                ExternalLoginAction.DeleteExternalLogin(extLogin);
            }

            try
            {
                // Only EmailUsedByOtherUser produces a specific error. Any other exception from
                // this block is caught and the code falls through to the plain redirect.
                ExternalLoginAction.CreateExternalLogin(guid, info);

                var user = new UserAction(guid);

                // Send notification to user
                if (user.User.Email != null)
                {
                    List<LicenseBase.Db.Action.UserSettings> updatedSettings = new List<LicenseBase.Db.Action.UserSettings>();
                    updatedSettings.Add(LicenseBase.Db.Action.UserSettings.Added_External_Login);
                    LicenseBase.Db.Action.MailAction.SendUserSettingsChanged(user.User, updatedSettings, Applications.Admin);
                }
            }
            catch (Exception ex)
            {
                if (ex is ExternalLoginAction.EmailUsedByOtherUser)
                {
                    return Redirect(props.ReturnUrl + "?Error=emailtaken");
                }
            }

            //Redirect to given return page
            return Redirect(props.ReturnUrl);
        }

        /// <summary>
        /// The provider name is used as given, without the OpenIdConnect renaming. The action
        /// returns "ok" whether or not a login was found.
        /// </summary>
        [Authorize()]
        public ActionResult DisassociateAccount(string provider)
        {
            var c = User.Identity;
            Guid guid = UserLogin.CurrentUser.Id;
            var extLogin = ExternalLoginAction.GetExternalLogin(UserLogin.CurrentUser.Id, provider);
            if (extLogin != null)
            {
                ExternalLoginAction.DeleteExternalLogin(extLogin);
                var user = new UserAction(guid);

                // Send notification to user
                if (user.User.Email != null)
                {
                    List<LicenseBase.Db.Action.UserSettings> updatedSettings = new List<LicenseBase.Db.Action.UserSettings>();
                    updatedSettings.Add(LicenseBase.Db.Action.UserSettings.Removed_External_Login);
                    LicenseBase.Db.Action.MailAction.SendUserSettingsChanged(user.User, updatedSettings, Applications.Admin);
                }
            }

            return Content("ok");
        }
        #endregion

        #region helpers
        private ActionResult SignInUserResult(ExternalLoginProps props)
        {
            // The token is valid for 60 seconds from now in UTC and is tied to the user id and app
            // id from props.
            string token = Pelvilin.AltaLin.Auth.CreateSingleUseToken(props.Id, DateTime.UtcNow.AddSeconds(60), props.AppId);

            var user = UserAction.Get(Guid.Parse(props.Id));
            // Records a successful login for the user before the redirect that carries the token.
            UserLogin.UserSuccessLogin(null, user);

            string extraArgs = "";
            // Example: with CreateAccount "demo" and Provider "Google", the suffix becomes
            // "?createaccount=demo&provider=Google&token=T". With CreateAccount null, it is only
            // "?token=T".
            if (props.CreateAccount != null)
            {
                extraArgs = "?createaccount=" + props.CreateAccount + "&provider=" + props.Provider;
            }

            if (extraArgs != "")
            {
                extraArgs += "&";
            }
            else
            {
                extraArgs += "?";
            }

            extraArgs += "token=" + token;


            // The suffix is appended directly, so a ReturnUrl that already has a query string
            // would end up with a second "?".
            return Redirect(props.ReturnUrl  + extraArgs);
        }
        #endregion
    }
}
