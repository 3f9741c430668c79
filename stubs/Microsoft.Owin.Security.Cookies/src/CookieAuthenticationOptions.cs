// Stand-in for the Microsoft.Owin.Security.Cookies package (Katana), written for this project: the
// cookie authentication options, provider and the contexts the provider is called with.
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Provider;

namespace Microsoft.Owin.Security.Cookies
{
    public enum CookieSecureOption
    {
        SameAsRequest,
        Never,
        Always
    }

    public class CookieAuthenticationOptions : AuthenticationOptions
    {
        public CookieAuthenticationOptions() : base("Cookies")
        {
            ExpireTimeSpan = TimeSpan.FromDays(14);
            SlidingExpiration = true;
            CookieHttpOnly = true;
            CookieSecure = CookieSecureOption.SameAsRequest;
            Provider = new CookieAuthenticationProvider();
        }

        // Defaults to ".AspNet." + AuthenticationType.
        public string CookieName { get; set; }
        public bool CookieHttpOnly { get; set; }
        public CookieSecureOption CookieSecure { get; set; }
        public TimeSpan ExpireTimeSpan { get; set; }
        // Reissue the cookie with a fresh lifetime once more than half of it has passed.
        public bool SlidingExpiration { get; set; }
        // Where an Active middleware sends 401 answers (with ?ReturnUrl=).
        public PathString LoginPath { get; set; }
        public CookieAuthenticationProvider Provider { get; set; }
        // Defaults to a TicketDataFormat over the machine key.
        public ISecureDataFormat<AuthenticationTicket> TicketDataFormat { get; set; }
    }

    public class CookieAuthenticationProvider
    {
        // Called for each request carrying a valid cookie; RejectIdentity() refuses it.
        public virtual Task ValidateIdentity(CookieValidateIdentityContext context)
        {
            return Task.FromResult(0);
        }

        // Called before a sign-in cookie is written.
        public virtual void ResponseSignIn(CookieResponseSignInContext context)
        {
        }

        // Called after a sign-in cookie is written.
        public virtual void ResponseSignedIn(CookieResponseSignedInContext context)
        {
        }

        // Called before the cookie is deleted on sign-out.
        public virtual void ResponseSignOut(CookieResponseSignOutContext context)
        {
        }

        public virtual void ApplyRedirect(CookieApplyRedirectContext context)
        {
            context.Response.Redirect(context.RedirectUri);
        }
    }

    public class CookieValidateIdentityContext : BaseContext<CookieAuthenticationOptions>
    {
        public CookieValidateIdentityContext(IOwinContext context, AuthenticationTicket ticket, CookieAuthenticationOptions options) : base(context, options)
        {
            Identity = ticket.Identity;
            Properties = ticket.Properties;
        }

        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }

        public void RejectIdentity()
        {
            Identity = null;
        }
    }

    public class CookieResponseSignInContext : BaseContext<CookieAuthenticationOptions>
    {
        public CookieResponseSignInContext(IOwinContext context, CookieAuthenticationOptions options, ClaimsIdentity identity, AuthenticationProperties properties, CookieOptions cookieOptions) : base(context, options)
        {
            Identity = identity;
            Properties = properties;
            CookieOptions = cookieOptions;
        }

        public ClaimsIdentity Identity { get; set; }
        public AuthenticationProperties Properties { get; set; }
        public CookieOptions CookieOptions { get; private set; }
    }

    public class CookieResponseSignedInContext : BaseContext<CookieAuthenticationOptions>
    {
        public CookieResponseSignedInContext(IOwinContext context, CookieAuthenticationOptions options, ClaimsIdentity identity, AuthenticationProperties properties) : base(context, options)
        {
            Identity = identity;
            Properties = properties;
        }

        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
    }

    public class CookieResponseSignOutContext : BaseContext<CookieAuthenticationOptions>
    {
        public CookieResponseSignOutContext(IOwinContext context, CookieAuthenticationOptions options, CookieOptions cookieOptions) : base(context, options)
        {
            CookieOptions = cookieOptions;
        }

        public CookieOptions CookieOptions { get; private set; }
    }

    public class CookieApplyRedirectContext : BaseContext<CookieAuthenticationOptions>
    {
        public CookieApplyRedirectContext(IOwinContext context, CookieAuthenticationOptions options, string redirectUri) : base(context, options)
        {
            RedirectUri = redirectUri;
        }

        public string RedirectUri { get; set; }
    }
}
