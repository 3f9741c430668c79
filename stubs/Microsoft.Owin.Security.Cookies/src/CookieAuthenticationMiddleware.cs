// Stand-in for the Microsoft.Owin.Security.Cookies package (Katana), written for this project: the
// middleware that reads and validates the authentication cookie on each request, writes it on sign-in
// (and when sliding expiration renews it), deletes it on sign-out and sends 401 answers to LoginPath.
using System;
using System.Linq;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security.Cookies
{
    public class CookieAuthenticationMiddleware : AuthenticationMiddleware<CookieAuthenticationOptions>
    {
        public CookieAuthenticationMiddleware(OwinMiddleware next, CookieAuthenticationOptions options) : base(next, options)
        {
            if (string.IsNullOrEmpty(Options.CookieName))
                Options.CookieName = ".AspNet." + Options.AuthenticationType;
            if (Options.Provider == null)
                Options.Provider = new CookieAuthenticationProvider();
            if (Options.TicketDataFormat == null)
                Options.TicketDataFormat = new TicketDataFormat(new MachineKeyDataProtector(typeof(CookieAuthenticationMiddleware).FullName, Options.AuthenticationType, "v1"));
        }

        protected override AuthenticationHandler<CookieAuthenticationOptions> CreateHandler()
        {
            return new CookieAuthenticationHandler();
        }
    }

    internal class CookieAuthenticationHandler : AuthenticationHandler<CookieAuthenticationOptions>
    {
        bool _shouldRenew;
        DateTimeOffset _renewIssuedUtc, _renewExpiresUtc;

        protected override AuthenticationTicket AuthenticateCore()
        {
            var ticket = Options.TicketDataFormat.Unprotect(Request.Cookies[Options.CookieName]);
            if (ticket == null || ticket.Identity == null)
                return null;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateTimeOffset? issued = ticket.Properties.IssuedUtc, expires = ticket.Properties.ExpiresUtc;
            if (expires.HasValue && expires.Value < now)
                return null;
            if (Options.SlidingExpiration && issued.HasValue && expires.HasValue && expires.Value - now < now - issued.Value)
            {
                _shouldRenew = true;
                _renewIssuedUtc = now;
                _renewExpiresUtc = now + (expires.Value - issued.Value);
            }
            var context = new CookieValidateIdentityContext(Context, ticket, Options);
            Options.Provider.ValidateIdentity(context).GetAwaiter().GetResult();
            if (context.Identity == null)
            {
                _shouldRenew = false;
                return null;
            }
            return new AuthenticationTicket(context.Identity, context.Properties);
        }

        protected override void ApplyResponseGrant()
        {
            string type = Options.AuthenticationType;
            var grant = Context.Authentication.AuthenticationResponseGrant;
            var identity = grant == null ? null : grant.Principal.Identities.FirstOrDefault(candidate => candidate.AuthenticationType == type);
            var revoke = Context.Authentication.AuthenticationResponseRevoke;
            bool signOut = revoke != null && (revoke.AuthenticationTypes.Length == 0 ? Options.AuthenticationMode == AuthenticationMode.Active : revoke.AuthenticationTypes.Contains(type));
            if (identity == null && !signOut && !_shouldRenew)
                return;

            var cookieOptions = new CookieOptions
            {
                HttpOnly = Options.CookieHttpOnly,
                Secure = Options.CookieSecure == CookieSecureOption.Always || (Options.CookieSecure == CookieSecureOption.SameAsRequest && Request.IsSecure)
            };
            if (identity != null)
            {
                var context = new CookieResponseSignInContext(Context, Options, identity, grant.Properties, cookieOptions);
                if (!context.Properties.IssuedUtc.HasValue)
                    context.Properties.IssuedUtc = DateTimeOffset.UtcNow;
                if (!context.Properties.ExpiresUtc.HasValue)
                    context.Properties.ExpiresUtc = context.Properties.IssuedUtc.Value + Options.ExpireTimeSpan;
                Options.Provider.ResponseSignIn(context);
                // Katana's handler does more when it writes the sign-in cookie. It also sets
                // no-cache headers on the response, and on a sign-in at LoginPath with a ReturnUrl
                // it redirects there. This stub only writes the cookie.
                WriteCookie(new AuthenticationTicket(context.Identity, context.Properties), cookieOptions);
                Options.Provider.ResponseSignedIn(new CookieResponseSignedInContext(Context, Options, context.Identity, context.Properties));
            }
            else if (signOut)
            {
                Options.Provider.ResponseSignOut(new CookieResponseSignOutContext(Context, Options, cookieOptions));
                Response.Cookies.Delete(Options.CookieName, cookieOptions);
            }
            else
            {
                var ticket = Authenticate();
                ticket.Properties.IssuedUtc = _renewIssuedUtc;
                ticket.Properties.ExpiresUtc = _renewExpiresUtc;
                WriteCookie(ticket, cookieOptions);
            }
        }

        // A persistent ticket gets a cookie that outlives the browser session.
        void WriteCookie(AuthenticationTicket ticket, CookieOptions cookieOptions)
        {
            if (ticket.Properties.IsPersistent && ticket.Properties.ExpiresUtc.HasValue)
                cookieOptions.Expires = ticket.Properties.ExpiresUtc.Value.UtcDateTime;
            Response.Cookies.Append(Options.CookieName, Options.TicketDataFormat.Protect(ticket), cookieOptions);
        }

        // A 401 answer becomes a redirect to LoginPath when the challenge is this middleware's: one naming
        // its type, or (Active mode) one naming no type or no challenge at all.
        protected override void ApplyResponseChallenge()
        {
            if (Response.StatusCode != 401 || !Options.LoginPath.HasValue)
                return;
            var challenge = Context.Authentication.AuthenticationResponseChallenge;
            bool ours = challenge == null || challenge.AuthenticationTypes.Length == 0
                ? Options.AuthenticationMode == AuthenticationMode.Active
                : challenge.AuthenticationTypes.Contains(Options.AuthenticationType);
            if (!ours)
                return;
            string current = Request.PathBase.Value + Request.Path.Value + (Request.QueryString.HasValue ? "?" + Request.QueryString.Value : "");
            // This login URL is relative: path base, LoginPath and ReturnUrl. Katana's handler
            // puts the request's scheme and host in front of it.
            string loginUri = Request.PathBase.Value + Options.LoginPath.Value + "?ReturnUrl=" + Uri.EscapeDataString(current);
            Options.Provider.ApplyRedirect(new CookieApplyRedirectContext(Context, Options, loginUri));
        }
    }
}

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            return app.Use(typeof(CookieAuthenticationMiddleware), options);
        }
    }
}
