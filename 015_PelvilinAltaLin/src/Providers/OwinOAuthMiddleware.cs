/*
 * OWIN middleware that authenticates ordinary requests and also serves a token endpoint at
 * AuthHolder.Instance.OAuthLoginPath. For other paths it sets context.Authentication.User from a
 * single-use token or a bearer ticket and passes on to the next middleware. For the token path it
 * adds CORS headers, parses the form body into lowercase keys, and dispatches on grant_type to
 * sign-in, refresh, sign-out or single-use token handlers, which write their own response and
 * never call the next middleware. Shared state lives in the AuthHolder.Instance stores and in
 * Auth, whose sign-in leaves a response grant on the context that the handlers read.
 */
using Pelvilin.AltaLin.Model;
using Pelvilin.AltaLin.Properties;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;

namespace Pelvilin.AltaLin.Providers
{
    public class OwinOAuthMiddleWare : OwinMiddleware
    {
        public OwinOAuthMiddleWare(OwinMiddleware next) : base(next)
        {
        }

        /// <summary>
        /// Each request ends either in the next middleware's task or in this middleware's own
        /// response write, never both.
        /// </summary>
        public override Task Invoke(IOwinContext context)
        {
            // Let CORS middleware handle Options request
            if (context.Request.Method == "OPTIONS")
            {
                return Next.Invoke(context);
            }

            if(context.Request.QueryString.HasValue)
            {
                // If we got a singleusetoken Query Parameter, use it
                if (context.Request.QueryString.Value.Contains("singleusetoken"))
                {
                    // The Contains test is a plain substring match, so it also fires when only a
                    // value contains that text; the loop then acts only on a key exactly named
                    // singleusetoken.
                    var data = HttpUtility.ParseQueryString(context.Request.QueryString.Value);
                    for (int i = 0; i < data.Keys.Count; i++)
                    {
                        string id, appId;
                        // NameValueCollection lets one index address both a key and its value; a
                        // successful check replaces the request's user with a principal built for
                        // the returned user id.
                        if (data.Keys[i] == "singleusetoken" && AuthHolder.Instance.SingleUseTokens.AuthorizeSingleUseToken(data[i], out id, out appId))
                        {
                            ClaimsPrincipal newPrincipal = new ClaimsPrincipal(AuthHolder.Instance.UserAuth.CreatePrincipal(id).Identity);
                            context.Authentication.User = newPrincipal;
                        }
                    }
                }

            }

            // if call isn't for our AltaLin path, try to validate it, or just skip this middleware
            if (!context.Request.Path.StartsWithSegments(new PathString(AuthHolder.Instance.OAuthLoginPath)))
            {
                // Ordinary requests are never rejected here; a user is set only when something
                // valid is found, and any 401 is left to later code.
                HandleAuthorization(context);
                return Next.Invoke(context);
            }

            // AltaLin path will return json if client used XHR request
            if (!context.Request.Headers.ContainsKey("X-Requested-With"))
            {
                context.Request.Headers.Add("X-Requested-With", new string[] { "XMLHttpRequest" });
            }

            AddCorsHeaders(context);

            // parse form or url encoded body into a dictionary object
            Dictionary<string, string> args = new Dictionary<string, string>();

            try
            {
                // The body is read as URL-encoded form data with keys lowercased and values kept;
                // a repeated key arrives as one comma-joined value, while a keyless entry or two
                // keys differing only in case make this loop throw, and the empty catch keeps only
                // the entries added before that point.
                NameValueCollection collection = HttpUtility.ParseQueryString(new StreamReader(context.Request.Body).ReadToEnd());
                for (int i = 0; i < collection.Keys.Count; i++)
                {
                    args.Add(collection.Keys[i].ToLower(), collection[i]);
                }
            }
            catch (Exception e)
            {

            }

            // User must provide grant_type in all cases
            if (!args.ContainsKey("grant_type"))
            {
                // Also reached when nothing could be parsed from the body; the description then
                // reads 'Empty' is not valid.
                return InvalidGrantType(context, "Empty");
            }

            string grant_type = args["grant_type"];

            // Grant type values are matched case-sensitively, unlike the lowercased keys, so e.g.
            // Password falls through to the default 400.
            switch (grant_type)
            {
                // login call
                case "password":
                    return SignIn(context, args);
                // access token refresh call
                case "refresh_token":
                    return Refresh(context, args);
                case "signout":
                    return SignOut(context, args);
                case "singleuse_token":
                    // Authorize again just in case someone is up to no good
                    HandleAuthorization(context);
                    // The token path skipped HandleAuthorization earlier, so the call above is
                    // what sets the user from the bearer header before GetSingleUseToken checks
                    // it.
                    return GetSingleUseToken(context, args);
                case "signinsingleuse_token":
                    return SignInSingleUseToken(context, args);
                default:
                    return InvalidGrantType(context, grant_type);
            }
        }

        /// <summary>
        /// Add cors response headers using request headers for address and spoofability
        /// </summary>
        /// <param name="context"></param>
        private void AddCorsHeaders(IOwinContext context)
        {
            string origin = context.Request.Headers.Get("Origin");
            // The request's Origin is echoed unchanged as the allowed origin; credentials are
            // allowed only when that Origin equals the scheme, host and port of the request URI,
            // compared ignoring case.
            context.Response.Headers.Append("Access-Control-Allow-Origin", origin);
            if (origin != null && string.Equals(origin, context.Request.Uri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Headers.Append("Access-Control-Allow-Credentials", "true");
            }
        }

        /// <summary>
        /// Read http context and return authentication ticket if there's an authorization token in header
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private AuthenticationTicket GetTicketFromHeader(IOwinContext context)
        {
            string authorization = context.Request.Headers.Get("Authorization");
            // Called only after the header's presence was checked; the value must start with
            // exactly "Bearer " and have a non-empty remainder, otherwise null is returned.
            if (authorization.IndexOf("Bearer ") != 0) return null;

            string token = authorization.Substring("Bearer ".Length);
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            var unprotector = new AuthTicketDataFormat();
            try
            {
                // Any decoding failure, from a changed purpose list or malformed text, ends in
                // null rather than an exception, so callers see only a ticket or null.
                return unprotector.Unprotect(token);
            }
            catch
            {

            }

            return null;
        }

        protected Task GetSingleUseToken(IOwinContext context, Dictionary<string, string> args)
        {
            // A user must already be on the context, placed by HandleAuthorization in the
            // singleuse_token branch of Invoke, and must be authenticated.
            if(context.Authentication.User == null)
            {
                return NotAllowed(context);
            }

            ClaimsIdentity identity = context.Authentication.User.Identity as ClaimsIdentity;
            if(context.Authentication.User == null || !context.Authentication.User.Identity.IsAuthenticated)
            {
                return NotAllowed(context);
            }


            // A missing app_id answers 401 rather than 400.
            if(!args.ContainsKey("app_id"))
            {
                return NotAllowed(context);
            }

            // The token is bound to the caller's user id and the given app id and expires
            // OAuthSingleUseTokenLifeTime from now in UTC; the body is {"singleuse_token": token}.
            string token = AuthHolder.Instance.SingleUseTokens.CreateSingleUseToken(identity.GetUserId(), DateTime.UtcNow + AuthHolder.Instance.OAuthSingleUseTokenLifeTime, args["app_id"]);
            var jsonRes = JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                {"singleuse_token", token }
            });

            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(jsonRes);
        }

        /// <summary>
        /// Read authentication token from authorization header (bearer)
        /// and validate that token is created by us, hasn't expired,
        /// and hasn't been invalidated due to security (i.e. password changed)
        /// </summary>
        /// <param name="context"></param>
        protected void HandleAuthorization(IOwinContext context)
        {
            // Check for singleuse token
            string suToken = context.Request.Query.Get("singleusetoken");
            
            // Query params doesn't seem to work in PUT, so we need a header
            if(suToken == null && context.Request.Headers.ContainsKey("singleusetoken"))
            {
                suToken = context.Request.Headers.Get("singleusetoken");
            }

            // A single-use token is checked first, from the query or else the header of the same
            // name; a valid one sets the user, which a valid bearer ticket below then replaces.
            if(suToken != null)
            {
                string id, appId;
                if(AuthHolder.Instance.SingleUseTokens.AuthorizeSingleUseToken(suToken, out id, out appId))
                {
                    ClaimsPrincipal newPrincipal = new ClaimsPrincipal(AuthHolder.Instance.UserAuth.CreatePrincipal(id).Identity);
                    context.Authentication.User = newPrincipal;
                }
            }

            // Check normal authorization
            if (context.Request.Headers.ContainsKey("Authorization"))
            {                
                AuthenticationTicket ticket = GetTicketFromHeader(context);
                // An unreadable header leaves the user as set so far, possibly by the single-use
                // token, and does not reject the request.
                if (ticket == null) return;
                // Expired tickets are dropped the same silent way; ExpiresUtc is nullable, and a
                // ticket without it passes because a comparison with null is false.
                ClaimsIdentity identity = ticket.Identity;
                TimeSpan tokenRefreshAfter = AuthHolder.Instance.CookieRefreshTime;

                // if token is expired, don't pass it on to further middleware (MVC)
                if (ticket.Properties.ExpiresUtc < DateTime.UtcNow) return;

                // Make sure the access token hasn't been explicitly invalidated (i.e. password changed)
                if (!AuthHolder.Instance.UserAuth.TokenIdIsValid(identity.GetRefreshTokenId()))
                    return;

                // Reached only when the ticket is unexpired and its refresh token id, the value
                // SignOut bans, is still valid; only then does the bearer identity become the
                // request's user.
                ClaimsPrincipal principal = new ClaimsPrincipal(ticket.Identity);
                context.Authentication.User = principal;
            }
        }

        /// <summary>
        /// Login process, creates an token if validation is passed
        /// </summary>
        /// <param name="context"></param>
        /// <param name="args"></param>
        protected Task SignIn(IOwinContext context, Dictionary<string, string> args)
        {
            // Only POST is accepted, and both username and password keys must be present; either
            // failure answers 401 rather than 400.
            if(context.Request.Method.ToUpper() != "POST")
            {
                return NotAllowed(context);
            }

            if (!args.ContainsKey("username") || !args.ContainsKey("password"))
            {
                return NotAllowed(context);
            }

            // The outer try also catches anything thrown inside the inner catch blocks, e.g. a
            // LoginRetryException whose message is not an integer, and answers 401.
            try
            {
                string userName = args["username"];
                string password = args["password"];
                // Optional app id to undergo login with
                string appId = args.ContainsKey("app_id") ? args["app_id"] : null;

                try
                {
                    // After a true result the following lines read
                    // context.Authentication.AuthenticationResponseGrant, so they depend on this
                    // sign-in leaving that grant on the same context.
                    if (Auth.SignIn(userName, password, false, appId))
                    {
                        Dictionary<string, string> extraProperties = new Dictionary<string, string>();

                        // Expiry is recomputed from the issue time before the span is taken, so
                        // expires_in equals OAuthTokenLifeTime in seconds, e.g. a 30-minute
                        // lifetime gives "1800"; a grant without IssuedUtc makes the cast below
                        // throw, which the inner catch hands to OnSigninException.
                        context.Authentication.AuthenticationResponseGrant.Properties.ExpiresUtc
                            = context.Authentication.AuthenticationResponseGrant.Properties.IssuedUtc
                            + AuthHolder.Instance.OAuthTokenLifeTime;

                        TimeSpan span = (TimeSpan)(context.Authentication.AuthenticationResponseGrant.Properties.ExpiresUtc - context.Authentication.AuthenticationResponseGrant.Properties.IssuedUtc);
                        double seconds = span.TotalSeconds;
                        extraProperties.Add("expires_in", seconds.ToString());
                        // refresh_token is the refresh token id claim of the grant's identity, the
                        // same id HandleAuthorization later checks against the ban list.
                        extraProperties.Add("refresh_token", context.Authentication.AuthenticationResponseGrant.Identity.GetRefreshTokenId());
                        extraProperties.Add("access_token", Auth.GetToken());

                        var jsonRes = JsonConvert.SerializeObject(extraProperties);
                        context.Response.StatusCode = 200;
                        context.Response.ContentType = "application/json";
                        return context.Response.WriteAsync(jsonRes);
                    }
                    else
                    {
                        // Stops ASP.NET forms authentication from turning this 401 into a login
                        // redirect.
                        HttpContext.Current.Response.SuppressFormsAuthenticationRedirect = true;
                        return NotAllowed(context);
                    }
                }
                catch (LoginRetryException e)
                {
                    HttpContext.Current.Response.SuppressFormsAuthenticationRedirect = true;
                    Dictionary<string, string> extraProperties = new Dictionary<string, string>();
                    // The exception message carries the wait in seconds; parsing normalizes it,
                    // e.g. " 30" becomes "30", and it is merged into the 401 body as
                    // retry_in_seconds.
                    extraProperties.Add("retry_in_seconds", Int32.Parse(e.Message).ToString());

                    return NotAllowed(context, extraProperties);
                }
                catch (Exception e)
                {
                    // Other failures go through the overridable hook, whose default also answers
                    // 401.
                    return OnSigninException(context, e);
                }
            }
            catch
            {
                return NotAllowed(context);
            }
        }

        /// <summary>
        /// Same shape as SignIn, but signs in with a single-use token and a required app_id; a
        /// false result gives a plain 401 without redirect suppression or retry handling.
        /// </summary>
        protected Task SignInSingleUseToken(IOwinContext context, Dictionary<string, string> args)
        {
            if (context.Request.Method.ToUpper() != "POST")
            {
                return NotAllowed(context);
            }

            if (!args.ContainsKey("singleuse_token") || !args.ContainsKey("app_id"))
            {
                return NotAllowed(context);
            }
            
            try
            {
                try
                {
                    if (Auth.SignInSingleUseToken(args["singleuse_token"], args["app_id"]))
                    {
                        Dictionary<string, string> extraProperties = new Dictionary<string, string>();

                        // As in SignIn, expires_in comes out equal to OAuthTokenLifeTime in
                        // seconds.
                        context.Authentication.AuthenticationResponseGrant.Properties.ExpiresUtc
                            = context.Authentication.AuthenticationResponseGrant.Properties.IssuedUtc
                            + AuthHolder.Instance.OAuthTokenLifeTime;

                        TimeSpan span = (TimeSpan)(context.Authentication.AuthenticationResponseGrant.Properties.ExpiresUtc - context.Authentication.AuthenticationResponseGrant.Properties.IssuedUtc);
                        double seconds = span.TotalSeconds;
                        extraProperties.Add("expires_in", seconds.ToString());
                        extraProperties.Add("refresh_token", context.Authentication.AuthenticationResponseGrant.Identity.GetRefreshTokenId());
                        extraProperties.Add("access_token", Auth.GetToken());

                        var jsonRes = JsonConvert.SerializeObject(extraProperties);
                        context.Response.StatusCode = 200;
                        context.Response.ContentType = "application/json";
                        return context.Response.WriteAsync(jsonRes);
                    }
                    else
                    {
                        return NotAllowed(context);
                    }
                }
                catch (Exception e)
                {
                    return OnSigninException(context, e);
                }
            }
            catch
            {
                return NotAllowed(context);
            }
        }

        /// <summary>
        /// Refresh token process, checks that incoming refresh token is valid,
        /// then automatically logs in user and creates a new auth token
        /// </summary>
        /// <param name="context"></param>
        /// <param name="args"></param>
        protected Task Refresh(IOwinContext context, Dictionary<string, string> args)
        {
            // Any HTTP method is accepted here; a missing refresh_token gives a plain-text 400.
            if (!args.ContainsKey("refresh_token"))
            {
                return BadRequest(context);
            }

            string refreshToken = args["refresh_token"];

            // The stored record for this token is fetched by the call named for fetching and
            // deleting; null for an unknown token ends in 401.
            RefreshToken rTokens = AuthHolder.Instance.RefreshTokens.GetRefreshTokenAndDelete(refreshToken);

            // if generated token is invalid, return not allowed
            if (rTokens == null)
            {
                return NotAllowed(context);
            }

            
            Application application = null;
            // if application ids are provided, look up and verify application with received id
            if(AuthHolder.Instance.Applications != null)
            {
                // With an application store present, app_id is looked up and must name an active
                // application; its id is then used for the sign-in.
                application = AuthHolder.Instance.Applications.GetApplication(args["app_id"]);

                // if client ID is invalid, return not allowed
                if (application == null || !application.Active)
                {
                    return NotAllowed(context);
                }
            }

            // Try to sign in user and return answer if successful
            if (!AuthHolder.Instance.UserAuth.SignIn(rTokens.UserId, false, application != null ? application.Id : null))
            {
                // The sign-in above uses only the stored user id, with no password, so the refresh
                // token record alone authorizes it.
                return NotAllowed(context);
            }

            Dictionary<string, string> extraProperties = new Dictionary<string, string>();

            context.Authentication.AuthenticationResponseGrant.Properties.ExpiresUtc
                = context.Authentication.AuthenticationResponseGrant.Properties.IssuedUtc
                + AuthHolder.Instance.OAuthTokenLifeTime;

            TimeSpan span = (TimeSpan)(context.Authentication.AuthenticationResponseGrant.Properties.ExpiresUtc - context.Authentication.AuthenticationResponseGrant.Properties.IssuedUtc);
            double seconds = span.TotalSeconds;
            extraProperties.Add("expires_in", seconds.ToString());
            // This refresh_token comes from the identity of the grant created by the new sign-in,
            // not from the request, so clients must keep the returned value.
            extraProperties.Add("refresh_token", context.Authentication.AuthenticationResponseGrant.Identity.GetRefreshTokenId());
            extraProperties.Add("access_token", Auth.GetToken());

            var responseJson = JsonConvert.SerializeObject(extraProperties);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(responseJson);
        }

        /// <summary>
        /// Signout handler, expects a refresh token json post and revokes it from the database
        /// </summary>
        /// <param name="context"></param>
        /// <param name="args"></param>
        protected Task SignOut(IOwinContext context, Dictionary<string, string> args)
        {
            // No authenticated user is required; only refresh_token, else a plain-text 400.
            if (!args.ContainsKey("refresh_token"))
            {                
                return BadRequest(context);
            }

            string refreshToken = args["refresh_token"];
            
            // The record is deleted and the same string is then banned as a token id for five
            // minutes from now; HandleAuthorization rejects access tokens carrying a banned
            // refresh token id, so they fail during that window.
            AuthHolder.Instance.RefreshTokens.DeleteRefreshToken(refreshToken);
            // ban this refresh token from validating (invalid token id), on remaining tokens until it has expired
            // hacky but keeps us away from complex databases and solution

            AuthHolder.Instance.UserAuth.BanTokenId(refreshToken, DateTime.UtcNow + TimeSpan.FromMinutes(5));

            context.Response.StatusCode = 200;
            return context.Response.WriteAsync("Signed Out");
        }

        /// <summary>
        /// Return status code 401 "not allowed"
        /// </summary>
        /// <param name="context"></param>
        /// <param name="extraProperties">If you want to submit extra properties tagged along with the error message</param>
        protected Task NotAllowed(IOwinContext context, Dictionary<string,string> extraProperties = null)
        {            
            // Every 401 this middleware sends comes from here, as JSON with the fixed error fields
            // below.
            context.Response.StatusCode = 401;

            Dictionary<string, string> res = new Dictionary<string, string>();
            res.Add("error", "unauthorized_client");
            res.Add("error_description", "Authorization has been denied for this request.");

            if (extraProperties != null)
            {
                foreach (KeyValuePair<string, string> kVp in extraProperties)
                {
                    // Extra entries override the defaults on equal keys, e.g. passing
                    // error_description replaces the fixed text, while retry_in_seconds is simply
                    // added.
                    if(res.ContainsKey(kVp.Key))
                    {
                        res.Remove(kVp.Key);
                    }

                    res.Add(kVp.Key, kVp.Value);
                }
            }

            var jsonRes = JsonConvert.SerializeObject(res);
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(jsonRes);
        }

        /// <summary>
        /// Return json error message for improper grant type send
        /// </summary>
        /// <param name="context"></param>
        /// <param name="grant"></param>
        protected Task InvalidGrantType(IOwinContext context, string grant)
        {
            // The grant text is quoted inside the description, e.g. foo gives "'foo' is not
            // valid"; JSON serialization escapes any special characters in it.
            context.Response.StatusCode = 400;

            var jsonRes = JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                {"error", "invalid_grant" },
                {"error_description", "'" + grant +"' is not valid" }
            });

            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(jsonRes);
        }

        /// <summary>
        /// Return status code 400 (bad request) with plaintext message
        /// </summary>
        /// <param name="context"></param>
        protected Task BadRequest(IOwinContext context)
        {
            // Unlike the other error responses, this body is plain text and no content type is
            // set.
            context.Response.StatusCode = 400;
            return context.Response.WriteAsync("Bad request");
        }

        /// <summary>
        /// Called for unexpected exceptions during SignIn and SignInSingleUseToken; a subclass can
        /// override it to shape the response, and the default is the standard 401.
        /// </summary>
        protected virtual Task OnSigninException(IOwinContext context, Exception e)
        {
            return NotAllowed(context);
        }
    }
}
