/*
 * MVC filter that rejects the request unless UserLogin.CurrentUser is present and its Admin flag
 * is set, then defers to the base authorization checks.
 */
using System.Web.Mvc;
using LicenseBase.Db.Action;
using LicenseBase.Security;

namespace LicenseBase.Security
{
    public class LimitedAdminAccessAttr : AuthorizeAttribute
    {
        protected override bool AuthorizeCore(System.Web.HttpContextBase httpContext)
        {
            var currentUser = UserLogin.CurrentUser;
            if (currentUser == null || !currentUser.Admin)
            {
                return false;
            }

            return base.AuthorizeCore(httpContext);
        }
    }
}
