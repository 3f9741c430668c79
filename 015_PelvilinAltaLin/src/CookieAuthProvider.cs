/*
 * Extends the OWIN cookie provider so each auth cookie is tied to a stored refresh token through
 * the identity's refresh_token claim. ValidateIdentity checks the token id on every request, and
 * once the cookie is older than CookieRefreshTime it revalidates the user, renews or replaces the
 * refresh token, checks the application and reissues the cookie. ResponseSignedIn and
 * ResponseSignOut write or expire the companion _properties and _refresh cookies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.AspNet.Identity;

using Pelvilin.AltaLin.Model;
using Newtonsoft.Json;
using Microsoft.Owin;
using System.Security.Claims;

namespace Pelvilin.AltaLin
{
    /// <summary>
    /// Owin cookie autprovider that integrates with the auth system.
    /// Allows for sliding cookie refresh through the use of refresh tokenids on the provided identity claims.
    /// </summary>
    public class CookieAuthProvider : CookieAuthenticationProvider
    {
        /// <summary>
        /// Set only by GetCookieOptions, so it is null until that method has run.
        /// </summary>
        public static CookieAuthenticationOptions CookieOptions { get; protected set; }
    


        /// <summary>
        /// Indicate if the refresh token id should be placed in a cookie for consumption by external clients.
        /// This is usefull if your cookies are not the only "token" between the client and the server
        /// such as in the case of authentication through js ajax requests where you need to provide one for
        /// headers or querystring.
        /// </summary>
        public bool ExposeRefreshToken { get; set; }

        /// <summary>
        /// Indicate if the props sent form the client (such as after an external login) should be
        /// exposed in a cookie for consumption by external clients.
        /// </summary>
        public bool ExposeExternalProperties { get; set; }

        /// <summary>
        /// Indicate if the refresh token should be automatically refreshed upon the next check.
        /// </summary>
        public bool AutoUpdateRefreshTokenId { get; set; }

        /// <summary>
        /// When false, a cookie older than CookieRefreshTime is rejected instead of refreshed, and
        /// UpdateCookie also runs on the preserverefreshtoken path.
        /// </summary>
        public bool AllowAuthOnExpiredToken { get; set; }

        /// <summary>
        /// The amount of seconds to consider a refresh token valid for if the user
        /// has denoted not to persist a session
        /// </summary>
        public TimeSpan NonPersistentLifeTime { get; set; }

        public CookieAuthProvider()
        {
            AutoUpdateRefreshTokenId = true;
            ExposeRefreshToken = false;
            ExposeExternalProperties = false;
            AllowAuthOnExpiredToken = true;
        }

        public override void ResponseSignIn(CookieResponseSignInContext context)
        {
            base.ResponseSignIn(context);
        }

        protected void AddClaim(ClaimsIdentity identity, string name, string value)
        {
            if (identity.HasClaim(c => c.Type == name))
            {
                var claim = identity.FindFirst(name);
                identity.RemoveClaim(claim);
            }

            Claim ipClaim = new Claim(name, value);
            identity.AddClaim(ipClaim);
        }

        public override void ResponseSignedIn(CookieResponseSignedInContext context)
        {

            base.ResponseSignedIn(context);

            


            // Needs HttpContext.Current, so this works only when hosted on System.Web; the flag
            // comes from Auth.SignOut.
            bool signingOut = HttpContext.Current.Items.Contains("Signout");

            if (signingOut)
            {
                // If a sign-in is written in a request that also signed out, the main cookie goes
                // back already expired so the browser drops it.
                context.Response.Cookies.Append(context.Options.CookieName,
                                                "",
                                                new CookieOptions()
                                                {
                                                    Expires = DateTime.UtcNow.AddDays(-1)
                                                });
            }

          Dictionary<string, string> externalProps = new Dictionary<string, string>();


          foreach (KeyValuePair<string, string> item in context.Properties.Dictionary)
          {
              // Keys starting with a dot are the middleware's own entries such as .issued and
              // .expires, so only application-supplied properties are kept.
              if (item.Key[0] != '.')
              {
                  externalProps.Add(item.Key, item.Value);
              }

          }

          // With properties and no sign-out, JSON is written only when ExposeExternalProperties is
          // set, otherwise the _properties cookie is left alone; with no properties or during
          // sign-out, any old _properties cookie is expired.
          if (!signingOut && externalProps.Count > 0)
          {
              string externalVal = JsonConvert.SerializeObject(externalProps, Formatting.Indented);
              if (ExposeExternalProperties)
                  context.Response.Cookies.Append(context.Options.CookieName + "_properties", externalVal);
          }
          else
          {
              context.Response.Cookies.Append(
                                              context.Options.CookieName + "_properties",
                                              "",
                                              new CookieOptions()
                                              {
                                                  Expires = DateTime.UtcNow.AddDays(-1)
                                              });
          }

          // Written with default CookieOptions, so unlike the main cookie it is neither HttpOnly
          // nor Secure.
          if (ExposeRefreshToken && !signingOut)
          {
              context.Response.Cookies.Append(context.Options.CookieName + "_refresh",
                                              context.Identity.GetRefreshTokenId());
          }
          else
          {
              context.Response.Cookies.Append(
                                              context.Options.CookieName + "_refresh",
                                              "",
                                              new CookieOptions()
                                              {
                                                  Expires = DateTime.UtcNow.AddDays(-1)
                                              });
          }

        }



        public override void ResponseSignOut(CookieResponseSignOutContext context)
        {

            base.ResponseSignOut(context);

            // The expiring companion cookies take the main cookie's Secure setting; SameAsRequest
            // follows whether this request is HTTPS.
            bool isSecure = false;
            if (context.Options.CookieSecure == CookieSecureOption.Always)
            {
                isSecure = true;
            }
            else if (context.Options.CookieSecure == CookieSecureOption.SameAsRequest)
            {
                isSecure = context.Request.IsSecure;
            }

            CookieOptions cookieOptions = new CookieOptions()
            {
                Expires = DateTime.UtcNow.AddDays(-1),
                Secure = isSecure
            };

            context.Response.Cookies.Append(context.Options.CookieName + "_properties", "", cookieOptions);

            context.Response.Cookies.Append(context.Options.CookieName + "_refresh", "", cookieOptions);
          
        }



        public override System.Threading.Tasks.Task ValidateIdentity(CookieValidateIdentityContext context)
        {
            // Runs before any age check, so a rejected token id ends the session even for a cookie
            // issued moments ago.
            if (!AuthHolder.Instance.UserAuth.TokenIdIsValid(context.Identity.GetRefreshTokenId()))
                 return this.RejectIdentity(context);



            // Null means no autoupdaterefreshtokenid header was sent; any value other than true,
            // case-insensitive, counts as false.
            bool? reqAutoUpdateRefreshToken = null; 
            if (context.Request.Headers.ContainsKey("autoupdaterefreshtokenid"))
            {
                 reqAutoUpdateRefreshToken = context.Request.Headers["autoupdaterefreshtokenid"].ToLower() == "true";
            }

            bool preserveRefreshToken = false;
            if (context.Request.Headers.ContainsKey("preserverefreshtoken"))
            {
                preserveRefreshToken = context.Request.Headers["preserverefreshtoken"].ToLower() == "true";
            }

            
            // IssuedUtc is nullable, so a missing value makes the comparison false and the cookie
            // counts as fresh. Example: issued at 12:00 with the five-minute default, a request at
            // 12:05 or later is treated as expired.
            bool cookieReallyExpired = context.Properties.IssuedUtc + AuthHolder.Instance.CookieRefreshTime <= DateTime.UtcNow;
            if (cookieReallyExpired && !AllowAuthOnExpiredToken)
            {
                return this.RejectIdentity(context);
            }

            // A refresh happens when the header says true or the cookie is past CookieRefreshTime;
            // a header of false does not stop an age-driven refresh.
            bool doCookieRefresh = (reqAutoUpdateRefreshToken.HasValue && reqAutoUpdateRefreshToken.Value) || cookieReallyExpired;

            if (doCookieRefresh)
            {
                // Without the header, AutoUpdateRefreshTokenId chooses between replacing the
                // refresh token and extending it.
                if (!reqAutoUpdateRefreshToken.HasValue)
                    reqAutoUpdateRefreshToken = AutoUpdateRefreshTokenId;

                bool isAjax = Ajax.IsAjaxRequest(context.OwinContext.Request);
                bool autoUpdateCookie = false; //temporarily disabled this unused feature until a potential v2

                if (isAjax && autoUpdateCookie)
                {
                    var refreshTokenAjax = AuthHolder.Instance.RefreshTokens.GetRefreshToken(context.Identity.GetRefreshTokenId());
                    if (refreshTokenAjax != null && refreshTokenAjax.ExpiresUtc > DateTime.UtcNow)
                        return base.ValidateIdentity(context);
                    else
                        return this.RejectIdentity(context);
                }
                else
                {
                    // The user is rechecked only on refresh, so changes such as revoked access
                    // take effect on the first request after the cookie passes CookieRefreshTime.
                    if (!AuthHolder.Instance.UserAuth.UserStillValid(context.Identity.GetUserId()))
                    {
                        //security updated since authentication, for instance access was revoked. Reject the user.
                        return this.RejectIdentity(context);
                    }


                    bool updateCreateBool = false;

                    RefreshToken refreshToken = null;

                    // Three paths: preserverefreshtoken reads the token unchanged; auto-update
                    // removes it under the store's lock and marks it for replacement; otherwise
                    // UpdateAndGetRefreshToken moves its issue and expiry dates forward.
                    if (preserveRefreshToken)
                    {
                        //Wa secifically told not to update the refreshtoken
                        //for instance when launching an asp manually.
                        refreshToken = AuthHolder.Instance.RefreshTokens.GetRefreshToken(context.Identity.GetRefreshTokenId());
                    }
                    else if (reqAutoUpdateRefreshToken.Value)
                    {
                        // The old token is deleted before the application check below, so a
                        // rejection after this point leaves the identity with no stored token and
                        // later refreshes fail as well.
                        refreshToken = AuthHolder.Instance.RefreshTokens.GetRefreshTokenAndDelete(context.Identity.GetRefreshTokenId());
                        updateCreateBool = true; //we deleted it, so we will have to create a new one
                    }
                    else
                    {
                        refreshToken = AuthHolder.Instance.RefreshTokens.UpdateAndGetRefreshToken(context.Identity.GetRefreshTokenId(), context.Properties.IsPersistent);        
                    }

                    if (refreshToken == null)
                    {
                        //the refreshtoken was invalid
                        return this.RejectIdentity(context);
                    }

                    if (refreshToken.ExpiresUtc < DateTime.UtcNow)
                    {
                        //reject, its expired.
                        return this.RejectIdentity(context);
                    }

                    Application app = null;
                    // With no Applications store the check is skipped and app stays null, so a
                    // replacement token has no AppId and takes AuthHolder's default lifetimes.
                    if (AuthHolder.Instance.Applications != null)
                    {
                        app = AuthHolder.Instance.Applications.GetApplication(refreshToken.AppId);
                        // Valid rejects a null or inactive application, so an AppId that no longer
                        // resolves fails here; no secret is passed, so an application that has a
                        // Secret fails too.
                        if (!AuthHolder.Instance.Applications.Valid(app))
                        {
                            //reject, application id no longer exists or is banned
                            return this.RejectIdentity(context);
                        }
                    }

                    // The replacement keeps the user id claim and the cookie's persistence, with a
                    // new Guid id and a lifetime from CreateRefreshToken.
                    if (updateCreateBool)
                        refreshToken = AuthHolder.Instance.RefreshTokens.CreateRefreshToken(context.Identity.GetUserId(), app, context.Properties.IsPersistent);

                    
                    
                    context.Identity.SetRefreshTokenId(refreshToken.Id);


                    // On the preserve path the cookie is normally not reissued, so its IssuedUtc
                    // stays old and the next request refreshes again; with AllowAuthOnExpiredToken
                    // false it is reissued, since an old cookie would be rejected.
                    if (!preserveRefreshToken || !AllowAuthOnExpiredToken)
                        this.UpdateCookie(context);
                }



            }

            return base.ValidateIdentity(context);
        }

        Task RejectIdentity(CookieValidateIdentityContext context)
        {
            context.RejectIdentity();
            return base.ValidateIdentity(context);
        }
        void UpdateCookie(CookieValidateIdentityContext context)
        {
            var claimsidentity = context.Identity;
            var authProps = new AuthenticationProperties();
            authProps.IsPersistent = context.Properties.IsPersistent;


            foreach (KeyValuePair<string, string> item in context.Properties.Dictionary)
            {
                if (item.Key[0] != '.')
                {
                    authProps.Dictionary.Add(item.Key, item.Value);
                }
            }


            // Signing out and then in for the same authentication type makes the middleware
            // replace the current cookie with one built from this ticket, after
            // UserAuth.UpdateExistingIdentity has received it.
            context.OwinContext.Authentication.SignOut(context.Options.AuthenticationType);
            TicketWrapper ticket = new TicketWrapper(claimsidentity, authProps);
            AuthHolder.Instance.UserAuth.UpdateExistingIdentity(ticket);

            // Stored as DateTime ticks; with a five-minute refresh time, cookieExpire is
            // 3,000,000,000 ticks after cookieIssued.
            AddClaim(context.Identity, "cookieIssued", DateTime.UtcNow.Ticks.ToString());
            AddClaim(context.Identity, "cookieExpire", (DateTime.UtcNow + AuthHolder.Instance.CookieRefreshTime).Ticks.ToString());


            context.OwinContext.Authentication.SignIn(ticket.ExposedProperties, ticket.Identity);
            
        }


        public override void ApplyRedirect(CookieApplyRedirectContext context)
        {
            try
            {
                // AJAX requests never get a redirect, so the client sees the original status, such
                // as 401, instead of a login page.
                if (Ajax.IsAjaxRequest(context.Request))
                {
                    if (context.Response.StatusCode == (int)System.Net.HttpStatusCode.Unauthorized)
                    {
                    }
                }
                else if (context.Response.Headers.ContainsKey("NoRedirect"))
                {
                    // The NoRedirect header suppresses the login redirect for one response and is
                    // removed so it does not reach the client.
                    context.Response.Headers.Remove("NoRedirect");
                    return;
                }
                else
                    context.Response.Redirect(context.RedirectUri);
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Expiry is fixed at PersistantExpireTimeSpan from issue because sliding expiration is
        /// off, while freshness comes from ValidateIdentity's refresh-token check.
        /// AuthHolder.Instance must be set before this runs.
        /// </summary>
        public static CookieAuthenticationOptions GetCookieOptions()
        {
            CookieAuthenticationOptions cookieOptions = new CookieAuthenticationOptions();

            cookieOptions.TicketDataFormat = new AuthTicketDataFormat();

            cookieOptions.AuthenticationType = "ApplicationCookie";
            cookieOptions.LoginPath = new PathString(AuthHolder.Instance.LoginPath);
            cookieOptions.CookieName = AuthHolder.Instance.CookieName;
            cookieOptions.Provider = new AltaLin.CookieAuthProvider()
            {
                ExposeExternalProperties = false,
                ExposeRefreshToken = false,
                AutoUpdateRefreshTokenId = false,
                AllowAuthOnExpiredToken = true
            };
            cookieOptions.ExpireTimeSpan = AuthHolder.Instance.PersistantExpireTimeSpan;
            cookieOptions.SlidingExpiration = false;
            cookieOptions.CookieHttpOnly = true;
            cookieOptions.CookieSecure = CookieSecureOption.SameAsRequest;
            cookieOptions.AuthenticationMode = AuthenticationMode.Active;
    
            
            CookieOptions = cookieOptions;
            return CookieOptions;
        }
    }
}
