// Stand-in for the Microsoft.Owin.Security.OpenIdConnect package (Katana), written for this project.
// Microsoft (OpenID Connect) sign-in is a service this machine cannot reach: the middleware only offers
// "OpenIdConnect" among the external authentication types; a challenge to it is not answered here, so
// the notifications are never raised.
using System;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationOptions : AuthenticationOptions
    {
        public OpenIdConnectAuthenticationOptions() : base("OpenIdConnect")
        {
            Description.Caption = "OpenIdConnect";
            ProtocolValidator = new OpenIdConnectProtocolValidator();
            TokenValidationParameters = new TokenValidationParameters();
            Notifications = new OpenIdConnectAuthenticationNotifications();
        }

        public string ClientId { get; set; }
        public string Authority { get; set; }
        public string RedirectUri { get; set; }
        public string PostLogoutRedirectUri { get; set; }
        /// <summary>
        /// Scope and ResponseType stay null here. Katana's constructor sets them to "openid
        /// profile" and "code id_token".
        /// </summary>
        public string Scope { get; set; }
        public string ResponseType { get; set; }
        public TokenValidationParameters TokenValidationParameters { get; set; }
        public OpenIdConnectProtocolValidator ProtocolValidator { get; set; }
        public OpenIdConnectAuthenticationNotifications Notifications { get; set; }
    }

    public class OpenIdConnectAuthenticationNotifications
    {
        /// <summary>
        /// This is the only notification here. Katana's class also has others, such as
        /// AuthenticationFailed and SecurityTokenValidated.
        /// </summary>
        public Func<RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> RedirectToIdentityProvider { get; set; }
    }

    public class OpenIdConnectAuthenticationMiddleware : AuthenticationMiddleware<OpenIdConnectAuthenticationOptions>
    {
        public OpenIdConnectAuthenticationMiddleware(OwinMiddleware next, OpenIdConnectAuthenticationOptions options) : base(next, options)
        {
        }

        protected override AuthenticationHandler<OpenIdConnectAuthenticationOptions> CreateHandler()
        {
            return new Handler();
        }

        sealed class Handler : AuthenticationHandler<OpenIdConnectAuthenticationOptions>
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
    public static class OpenIdConnectAuthenticationExtensions
    {
        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            return app.Use(typeof(OpenIdConnectAuthenticationMiddleware), options);
        }
    }
}
