// Stand-in for the Microsoft.Owin.Security.Google package (Katana), written for this project. Google
// sign-in is a service this machine cannot reach: the middleware only offers "Google" among the
// external authentication types; a challenge to it is not answered here.
using System.Collections.Generic;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Google;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security.Google
{
    public class GoogleOAuth2AuthenticationOptions : AuthenticationOptions
    {
        public GoogleOAuth2AuthenticationOptions() : base("Google")
        {
            Description.Caption = "Google";
            AuthenticationMode = AuthenticationMode.Passive;
            Scope = new List<string>();
        }

        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public PathString CallbackPath { get; set; }
        public IList<string> Scope { get; private set; }
    }

    public class GoogleOAuth2AuthenticationMiddleware : AuthenticationMiddleware<GoogleOAuth2AuthenticationOptions>
    {
        public GoogleOAuth2AuthenticationMiddleware(OwinMiddleware next, GoogleOAuth2AuthenticationOptions options) : base(next, options)
        {
        }

        protected override AuthenticationHandler<GoogleOAuth2AuthenticationOptions> CreateHandler()
        {
            return new Handler();
        }

        sealed class Handler : AuthenticationHandler<GoogleOAuth2AuthenticationOptions>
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
    public static class GoogleAuthenticationExtensions
    {
        public static IAppBuilder UseGoogleAuthentication(this IAppBuilder app, GoogleOAuth2AuthenticationOptions options)
        {
            return app.Use(typeof(GoogleOAuth2AuthenticationMiddleware), options);
        }
    }
}
