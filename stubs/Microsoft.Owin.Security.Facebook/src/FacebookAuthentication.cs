// Stand-in for the Microsoft.Owin.Security.Facebook package (Katana), written for this project.
// Facebook sign-in is a service this machine cannot reach: the middleware only offers "Facebook"
// among the external authentication types; a challenge to it is not answered here.
using System.Collections.Generic;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Facebook;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security.Facebook
{
    public class FacebookAuthenticationOptions : AuthenticationOptions
    {
        public FacebookAuthenticationOptions() : base("Facebook")
        {
            Description.Caption = "Facebook";
            AuthenticationMode = AuthenticationMode.Passive;
            Scope = new List<string>();
        }

        public string AppId { get; set; }
        public string AppSecret { get; set; }
        public IList<string> Scope { get; private set; }
    }

    public class FacebookAuthenticationMiddleware : AuthenticationMiddleware<FacebookAuthenticationOptions>
    {
        public FacebookAuthenticationMiddleware(OwinMiddleware next, FacebookAuthenticationOptions options) : base(next, options)
        {
        }

        protected override AuthenticationHandler<FacebookAuthenticationOptions> CreateHandler()
        {
            return new Handler();
        }

        sealed class Handler : AuthenticationHandler<FacebookAuthenticationOptions>
        {
            protected override AuthenticationTicket AuthenticateCore()
            {
                return null;
            }
        }
    }
}

namespace Owin
{
    public static class FacebookAuthenticationExtensions
    {
        public static IAppBuilder UseFacebookAuthentication(this IAppBuilder app, FacebookAuthenticationOptions options)
        {
            return app.Use(typeof(FacebookAuthenticationMiddleware), options);
        }
    }
}
