/*
 * Web API filter that admits a request only when the current user's claims identity has an "Admin"
 * claim whose value is not "0". Only after that check passes does the base AuthorizeAttribute run
 * its own rules for authentication and any configured users or roles, so both must succeed.
 */
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace LicenseBase.Security
{
    public class AuthorizeAdminAttribute : AuthorizeAttribute
    {
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            //get user
            if (HttpContext.Current.User != null)
            {
                // A user whose identity is not a ClaimsIdentity cannot carry the Admin claim, so
                // it is rejected below.
                var ident = HttpContext.Current.User.Identity as ClaimsIdentity;
                if (ident != null)
                {
                    //get claims from user
                    var adminClaims = ident.Claims
                        .Where(cl => cl.Type == "Admin")
                        .FirstOrDefault();
                    // Only the first Admin claim is looked at, and any value other than "0"
                    // passes, so "1" or "true" both count as admin.
                    if (adminClaims == null || adminClaims.Value == "0")
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return base.IsAuthorized(actionContext);
        }
    }
}
