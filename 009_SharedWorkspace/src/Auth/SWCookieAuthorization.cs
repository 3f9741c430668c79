/*
 * Wires the site's authentication into the OWIN pipeline. Two static Setup methods register a
 * script-readable application cookie, plus an external sign-in cookie with Microsoft OpenID
 * Connect and, when configured, Facebook and Google logins. A middleware subclass turns two
 * specific sign-in exceptions into plain 401 text responses. A validator subclass copies the
 * library's settings but makes nonce validation a no-op, and it is swapped into the OpenID Connect
 * options before they are registered.
 */
using Pelvilin.AltaLin.Model;
using Microsoft.Owin.Security.Cookies;
using Pelvilin.AltaLin;
using Owin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin;
using Microsoft.Owin.Security.Facebook;
using Microsoft.Owin.Security.Google;
using OnlineBase;

namespace SharedWorkspace.Auth
{
    public class SWCookieAuthorization
    {
        public static void Setup(IAppBuilder app)
        {
            // The ticket is serialized by the custom AuthTicketDataFormat and stored in a cookie
            // named "token". It expires 365 days after issue, and SlidingExpiration is false, so
            // activity does not extend that lifetime. CookieHttpOnly false lets client-side script
            // read the cookie, and Secure follows the request scheme. Active mode makes the
            // middleware authenticate every request and handle 401 challenges with the login path.
            CookieAuthenticationOptions cookieOptions = new CookieAuthenticationOptions()
            {
                TicketDataFormat = new Pelvilin.AltaLin.Model.AuthTicketDataFormat(),
                AuthenticationType = "ApplicationCookie",
                LoginPath = new PathString("/Account/Login"),
                CookieName = "token",
                Provider = new CookieAuthProvider()
                {
                    ExposeExternalProperties = false,
                    ExposeRefreshToken = false,
                    AutoUpdateRefreshTokenId = false,
                    AllowAuthOnExpiredToken = true
                },
                ExpireTimeSpan = TimeSpan.FromDays(365),
                SlidingExpiration = false,
                CookieHttpOnly = false,
                CookieSecure = CookieSecureOption.SameAsRequest,
                AuthenticationMode = AuthenticationMode.Active
            };

            app.UseCookieAuthentication(cookieOptions);
        }
    }

    /// <summary>
    /// Sign-in middleware that only customizes how exceptions raised during sign-in are reported.
    /// </summary>
    public class SWOAuthMiddleWare:Pelvilin.AltaLin.Providers.OwinOAuthMiddleWare
    {
        public SWOAuthMiddleWare(Microsoft.Owin.OwinMiddleware next) : 
            base(next)
        { }

        /// <summary>
        /// Only the two AuthException types listed get their own response. Every other exception,
        /// including non-AuthException ones, is passed to the base NotAllowed handler.
        /// </summary>
        protected override Task OnSigninException(Microsoft.Owin.IOwinContext context, Exception e)
        {
            OnlineBase.AuthException authException = e as OnlineBase.AuthException;
            if (authException != null)
            {
                switch (authException.AuthExceptionType)
                {
                    case OnlineBase.AuthExceptionType.WaitNextLogin:
                        // Setting SuppressFormsAuthenticationRedirect stops ASP.NET from turning
                        // the 401 into a redirect to a login page, so the client receives the
                        // status and text. This needs a current System.Web HttpContext.
                        System.Web.HttpContext.Current.Response.SuppressFormsAuthenticationRedirect = true;
                        context.Response.StatusCode = 401;
                        // The body is the literal prefix "WaitNextLogin " followed by
                        // AdditionalInfo, so clients can parse the reason and the extra detail
                        // from the text.
                        return context.Response.WriteAsync("WaitNextLogin " + authException.AdditionalInfo);
                    case OnlineBase.AuthExceptionType.NotActive:
                        System.Web.HttpContext.Current.Response.SuppressFormsAuthenticationRedirect = true;
                        context.Response.StatusCode = 401;
                        return context.Response.WriteAsync("NotActive");
                }
            }
            return NotAllowed(context, null);
        }
    }


    /// <summary>
    /// Validator that starts from an existing validator's settings but skips nonce validation.
    /// </summary>
    public class MyOpenIdConnectProtocolValidator : Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectProtocolValidator
    {
        /// <summary>
        /// Copies each validation setting from the instance the options object already had, so only
        /// the nonce behavior differs from the library default.
        /// </summary>
        public MyOpenIdConnectProtocolValidator(Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectProtocolValidator orig)
        {
            this.CryptoProviderFactory = orig.CryptoProviderFactory;
            this.IdTokenValidator = orig.IdTokenValidator;
            this.NonceLifetime = orig.NonceLifetime;
            this.RequireAcr = orig.RequireAcr;
            this.RequireAmr = orig.RequireAmr;
            this.RequireAuthTime = orig.RequireAuthTime;
            this.RequireAzp = orig.RequireAzp;
            this.RequireNonce = orig.RequireNonce;
            this.RequireState = orig.RequireState;
            this.RequireStateValidation = orig.RequireStateValidation;
            this.RequireSub = orig.RequireSub;
            this.RequireTimeStampInNonce = orig.RequireTimeStampInNonce;
        }

        /// <summary>
        /// The empty body replaces the base nonce check, so a missing or mismatched nonce never
        /// fails validation.
        /// </summary>
        protected override void ValidateNonce(Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectProtocolValidationContext validationContext)
        {
        }
    }

    public class SWExternalAuthorization
    {
        /// <summary>
        /// The Microsoft OpenID Connect provider is always registered. Facebook and Google are
        /// added only when their app or client id setting is non-blank.
        /// </summary>
        public static void Setup(IAppBuilder app)
        {
            #region Cookie for the external authentication
            // External providers sign in to this cookie type, and the application then reads the
            // external identity from it.
            app.UseExternalSignInCookie("ExternalCookie");
            #endregion

            #region MicrosoftLogin
            // This fallback base address is used only when the PublicUrl setting is empty.
            string host = "http://localhost/sharedworkspace/signin-openidconnect";

            // Recover the "domain name" from the public url.
            // Then the auth/----- url's created for redirects completly overlap our website (numbers in url like "204123311", and /signout-callback-oidc").
            // For the testserver we just use the official one.
            string publicUrl = OnlineBase.Settings.GetSetting("PublicUrl");
            if (!String.IsNullOrEmpty(publicUrl))
            {
                // Any public URL containing the test-server marker is replaced by one fixed test
                // address, so the redirect URI matches the one registered for that server.
                if (publicUrl.Contains("swwtest.example"))
                {
                    publicUrl = "https://swwtest.pelvilin.example";
                }
                // Trimming trailing slashes keeps the path joins below from producing "//". For
                // example, "X/" becomes "X", and the redirect URI becomes
                // "X/signin-openidconnect".
                publicUrl = publicUrl.TrimEnd('/');
                host = publicUrl;
            }
            // Lower-casing makes the redirect and post-logout URIs stable regardless of how the
            // setting was cased.
            host = host.ToLower();

            // Only an id_token is requested, and issuer validation is turned off.
            Microsoft.Owin.Security.OpenIdConnect.OpenIdConnectAuthenticationOptions MSoptions = new Microsoft.Owin.Security.OpenIdConnect.OpenIdConnectAuthenticationOptions
            {   // For information on registering an application for the Microsoft Account endpoint, see 
                // https://apps.dev.microsoft.com.
                ClientId = OnlineBase.Settings.GetSetting("MicrosoftLive.ClientId"),

                Authority = "https://login.microsoftonline.com/common/v2.0",
                RedirectUri = host + "/signin-openidconnect",
                PostLogoutRedirectUri = host,
                Scope = "openid profile email",
                ResponseType = "id_token",
                // This is a temporary work-around to let us avoid handling the nonce verification fault that 
                // occurs with the current oidc library.
                TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    ValidateIssuer = false
                },
                Notifications = new Microsoft.Owin.Security.OpenIdConnect.OpenIdConnectAuthenticationNotifications
                {
                    RedirectToIdentityProvider = ctx =>
                    {
                        // For AJAX requests, the redirect to the identity provider is cancelled.
                        // HandledResponse stops the middleware from issuing the redirect, and
                        // Set-Cookie is removed so no sign-in state cookie is sent back.
                        if (ctx.Request.Headers != null && ctx.Request.Headers["X-Requested-With"] == "XMLHttpRequest")
                        {
                            ctx.Response.Headers.Remove("Set-Cookie");
                            ctx.State = Microsoft.Owin.Security.Notifications.NotificationResultState.HandledResponse;
                        }
                        return Task.FromResult(0);
                    }
                }
            };
            // The replacement must happen before UseOpenIdConnectAuthentication receives the
            // options. It wraps whatever validator the options already had.
            MSoptions.ProtocolValidator = new MyOpenIdConnectProtocolValidator(MSoptions.ProtocolValidator);
            app.UseOpenIdConnectAuthentication(MSoptions);
            #endregion

            #region Facebook
            // The Facebook provider is registered only when an app id is configured. Its scope
            // adds "email" so the email claim is returned.
            if (!String.IsNullOrWhiteSpace(OnlineBase.Settings.GetSetting("Facebook.AppId")))
            {
                app.UseFacebookAuthentication(new FacebookAuthenticationOptions()
                {
                    AppId = OnlineBase.Settings.GetSetting("Facebook.AppId"),
                    AppSecret = OnlineBase.Settings.GetSetting("Facebook.AppSecret"),
                    Scope = { "email" } // To get the Email from Facebook... 
                });
            }
            #endregion

            #region Google
            // Google uses Passive mode, so it acts only when a challenge names it explicitly, and
            // its callback is served at /signin-google.
            if (!String.IsNullOrWhiteSpace(OnlineBase.Settings.GetSetting("Google.ClientId")))
            {
                app.UseGoogleAuthentication(new GoogleOAuth2AuthenticationOptions()
                {
                    ClientId = OnlineBase.Settings.GetSetting("Google.ClientId"),
                    ClientSecret = OnlineBase.Settings.GetSetting("Google.ClientSecret"),
                    CallbackPath = new PathString("/signin-google"),
                    AuthenticationMode = AuthenticationMode.Passive,
                    Scope = { "email" } // To get the Email from Google (provider.Request.Email doesn't work...) 
                });
            }
            #endregion
        }
    }


}
