// Stand-in for the Microsoft.AspNet.Identity.Core package, written for this project: the results,
// login records, authentication type names and identity helpers the code uses.
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;

namespace Microsoft.AspNet.Identity
{
    public class IdentityResult
    {
        public IdentityResult(params string[] errors)
        {
            Errors = errors ?? new string[0];
        }

        public IEnumerable<string> Errors { get; private set; }
    }

    public class UserLoginInfo
    {
        public UserLoginInfo(string loginProvider, string providerKey)
        {
            LoginProvider = loginProvider;
            ProviderKey = providerKey;
        }

        public string LoginProvider { get; set; }
        public string ProviderKey { get; set; }
    }

    public static class DefaultAuthenticationTypes
    {
        public const string ApplicationCookie = "ApplicationCookie";
        public const string ExternalCookie = "ExternalCookie";
    }

    public static class IdentityExtensions
    {
        // The user id is the identity's NameIdentifier claim.
        public static string GetUserId(this IIdentity identity)
        {
            var claims = identity as ClaimsIdentity;
            var claim = claims == null ? null : claims.FindFirst(ClaimTypes.NameIdentifier);
            return claim == null ? null : claim.Value;
        }
    }
}
