/*
 * Renders the admin home page after setting view flags from the signed-in user's record and from
 * whether an Active Directory configuration exists.
 */
using LicenseBase.Db.Action;
using LicenseBase.Security;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using System;
using System.Web;
using System.Web.Mvc;

namespace SharedWorkspace.Controllers
{
    public class AdminController : BaseController
    {        
        [LimitedAdminAccessAttr]
        [Authorize]
        public ActionResult Index()
        {
            base.ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            base.ViewBag.limitedaccess = UserLogin.CurrentUser.LimitedAccess;
            // The user counts as a demo user whenever a demo license is found for them.
            base.ViewBag.isdemouser = new UserAction(UserLogin.CurrentUser.DbUser).GetALTALIXDemoLicense() != null;
            base.ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;                       
            // True for names shorter than two characters, e.g. "A" (length 1) or an empty name.
            base.ViewBag.forcename = UserLogin.CurrentUser.DbUser.Name.Length < 2;
            base.ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            base.ViewBag.islocalinstallation = true;
            base.ViewBag.IsAD = ADConfig.GetThis() != null;

            return View();
        }
                
    }
}
