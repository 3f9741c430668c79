/*
 * Reads and writes the refresh token id kept as a refresh_token claim, which the cookie provider
 * and SignOut use to tie a cookie to its stored refresh token.
 */
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;

namespace Pelvilin.AltaLin 
{
    public static class ClaimsIdentityExtensions
    {
        public static string GetRefreshTokenId(this ClaimsIdentity identity)
        {
            if (identity == null)
            {
                return null;
            }

            Claim found = identity.Claims.Where(cl => cl.Type == "refresh_token").FirstOrDefault();

            if (found != null)
                return found.Value;

            return null;

        }

        public static void SetRefreshTokenId(this ClaimsIdentity identity, string refreshToken)
        {
            if (identity == null)
            {
                return;
            }

            // Removes the first existing refresh_token claim before adding the new one, so an
            // identity holding one such claim still holds exactly one.
            Claim found = identity.Claims.Where(cl => cl.Type == "refresh_token").FirstOrDefault();

            if (found != null)
                identity.RemoveClaim(found);

            identity.AddClaim(new Claim("refresh_token", refreshToken));

        }

        public static string GetRefreshTokenId(this IPrincipal principal)
        {
           
            ClaimsIdentity identity =  principal.Identity as ClaimsIdentity;

            if(identity == null)
                return null;

            return identity.GetRefreshTokenId();
        }

    }
}
