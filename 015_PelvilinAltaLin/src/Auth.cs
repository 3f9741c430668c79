/*
 * Static facade over the process-wide AuthHolder instance that forwards sign-in, authorization,
 * principal and single-use token calls to its stores. Sign-out and user-info updates work on
 * HttpContext.Current and its OWIN context, so they need a live request. SignOut also bans and
 * deletes the user's refresh token and leaves a Signout flag in the request items, which
 * CookieAuthProvider reads to expire its cookies.
 */
using Pelvilin.AltaLin.AppOverrides;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Pelvilin.AltaLin.Model;
using System;
using System.Security.Claims;
using System.Web;

using Pelvilin.AltaLin;

namespace Pelvilin.AltaLin
{
    public class Auth
    {
        public static void SignOut()
        {
            if (HttpContext.Current == null)
                return;


            if (HttpContext.Current.User != null && HttpContext.Current.User.Identity != null)
            {
                ClaimsIdentity identity = HttpContext.Current.User.Identity as ClaimsIdentity;
                if (identity == null)
                    return;

                // The ban lasts CookieRefreshTime (five minutes by default) from now, the same
                // interval ValidateIdentity uses before it forces a refresh-token check.
                AuthHolder.Instance.UserAuth.BanTokenId(identity.GetRefreshTokenId(), DateTime.UtcNow + AuthHolder.Instance.CookieRefreshTime);


                var refreshTokenId = identity.GetRefreshTokenId();
                if (refreshTokenId != null)
                {
                    // With the stored token gone, the next cookie refresh for this identity finds
                    // no refresh token, and ValidateIdentity rejects it.
                    AuthHolder.Instance.RefreshTokens.DeleteRefreshToken(refreshTokenId);
                }
            }

            var ctx = HttpContext.Current.Request.GetOwinContext();
            ctx.Authentication.SignOut(new[] { "ApplicationCookie" });
            // CookieAuthProvider.ResponseSignedIn checks this key to expire cookies instead of
            // reissuing them; Items.Add throws on a duplicate key, so this can run once per
            // request.
            HttpContext.Current.Items.Add("Signout", true);
        }

        public static bool AuthorizeUser(string username, string password, string appId, out string id, IAuthType authtype = null)
        {
            return AuthHolder.Instance.UserAuth.AuthorizeUser(username, password, appId, out id, authtype);
        }

        public static bool SignIn(string username, string password, bool rememberMe = false, string appId = null, IAuthType authtype = null)
        {
            return AuthHolder.Instance.UserAuth.SignIn(username, password, rememberMe, appId, authtype);
        }

        public static ClaimsPrincipal CreatePrincipal(string username, string appId)
        {
            return AuthHolder.Instance.UserAuth.CreatePrincipal(username, appId);
        }

        public static void UpdateUserInfo()
        {
            // Needs an authenticated current user; the id is read before the cookie sign-out and
            // handed to UserAuth.SignIn to issue a new cookie.
            string userId = HttpContext.Current.User.Identity.GetUserId();

            var ctx = HttpContext.Current.Request.GetOwinContext(); ;
            ctx.Authentication.SignOut(new[] { "ApplicationCookie" });

            AuthHolder.Instance.UserAuth.SignIn(userId, false);
        }

        public static string GetToken()
        {
            var ctx = HttpContext.Current.Request.GetOwinContext();

            // Works only after a sign-in in this request, since AuthenticationResponseGrant is set
            // by Authentication.SignIn; the ticket is protected with the same AuthTicketDataFormat
            // the cookie options use.
            var test = new AuthenticationTicket(ctx.Authentication.AuthenticationResponseGrant.Identity, ctx.Authentication.AuthenticationResponseGrant.Properties);

            var format = new AuthTicketDataFormat();
            return format.Protect(test);
        }

        public static bool SignInWindows(string windowsUserName, string appId = null)
        {
            return AuthHolder.Instance.UserAuth.SignInWindows(windowsUserName, appId);
        }

        public static bool SignInSingleUseToken(string token, string appId = null)
        {
            return AuthHolder.Instance.UserAuth.SignInSingleUseToken(token, appId);
        }

        public static string CreateSingleUseToken(string userId, DateTime expireDate, string appId = null)
        {
            // Gives null when no single-use token store is set; AuthHolder's constructor installs
            // a MachineKeySingleUseTokens.
            if (AuthHolder.Instance.SingleUseTokens != null)
                return AuthHolder.Instance.SingleUseTokens.CreateSingleUseToken(userId, expireDate, appId);

            return null;
        }


        public static RefreshTokens RefreshTokens { get { return AuthHolder.Instance.RefreshTokens; } }
        public static Applications Applications { get { return AuthHolder.Instance.Applications; } }
        public static UserAuth UserAuth { get { return AuthHolder.Instance.UserAuth; } }

    }
}
