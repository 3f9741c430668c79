// Stand-in for the Microsoft.AspNet.Identity.Owin package, written for this project: the external
// sign-in cookie and reading the external login (Google, Facebook, Microsoft) back from it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;

namespace Microsoft.AspNet.Identity.Owin
{
    public class ExternalLoginInfo
    {
        public UserLoginInfo Login { get; set; }
        public string DefaultUserName { get; set; }
        public string Email { get; set; }
        public ClaimsIdentity ExternalIdentity { get; set; }
    }
}

namespace Microsoft.Owin.Security
{
    public static class AuthenticationManagerExtensions
    {
        // The sign-in services that can be offered to the user: those with a caption.
        public static IEnumerable<AuthenticationDescription> GetExternalAuthenticationTypes(this IAuthenticationManager manager)
        {
            return manager.GetAuthenticationTypes().Where(description => !string.IsNullOrEmpty(description.Caption));
        }

        public static ExternalLoginInfo GetExternalLoginInfo(this IAuthenticationManager manager)
        {
            return manager.GetExternalLoginInfoAsync().GetAwaiter().GetResult();
        }

        // Null unless the external cookie holds an identity with a NameIdentifier claim; the provider is
        // that claim's issuer and the key its value.
        public static async Task<ExternalLoginInfo> GetExternalLoginInfoAsync(this IAuthenticationManager manager)
        {
            var result = await manager.AuthenticateAsync(DefaultAuthenticationTypes.ExternalCookie);
            var identity = result == null ? null : result.Identity;
            var id = identity == null ? null : identity.FindFirst(ClaimTypes.NameIdentifier);
            if (id == null)
                return null;
            var email = identity.FindFirst(ClaimTypes.Email);
            return new ExternalLoginInfo
            {
                Login = new UserLoginInfo(id.Issuer, id.Value),
                DefaultUserName = identity.Name == null ? null : identity.Name.Replace(" ", ""),
                Email = email == null ? null : email.Value,
                ExternalIdentity = identity
            };
        }
    }
}

namespace Owin
{
    public static class AppBuilderExtensions
    {
        // A passive cookie, short-lived, that holds the identity an external sign-in service returned.
        public static void UseExternalSignInCookie(this IAppBuilder app, string externalAuthenticationType)
        {
            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = externalAuthenticationType,
                AuthenticationMode = AuthenticationMode.Passive,
                CookieName = ".AspNet." + externalAuthenticationType,
                ExpireTimeSpan = TimeSpan.FromMinutes(5)
            });
        }
    }
}
