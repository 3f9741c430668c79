/*
 * Lets an admin view and save the Active Directory settings, run a sync on demand and delete the
 * users the sync lists as removed. Each action that renders a view first sets the same four view
 * flags from the signed-in user, and the POST actions require an anti-forgery token.
 */
using LicenseBase.Db.Action;
using LicenseBase.Models;
using LicenseBase.Security;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using SharedWorkspace.Models;
using System;
using System.Web;
using System.Web.Mvc;

namespace SharedWorkspace.Controllers
{
    [LimitedAdminAccessAttr]
    [OverrideAuthorization]
    public class ActiveDirectoryController : SharedWorkspace.Controllers.BaseController
    {
        public ActionResult Index()
        {
            base.ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            base.ViewBag.isofficepurchase = true;
            base.ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            base.ViewBag.showbilling = false;

            // The form is filled from the stored configuration that ADConfig.GetThis returns.
            ADModel m = new ADModel(ADConfig.GetThis());

            return base.View("Index", m);
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult Save(ADModel model)
        {
            base.ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            base.ViewBag.isofficepurchase = true;
            base.ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            base.ViewBag.showbilling = false;

            // When validation fails, nothing is saved and no message is set, but the posted values
            // are still shown again in the Index view.
            if (ModelState.IsValid)
            {
                var org = new LicenseBase.Security.ADConfig(model);
                org.Save();

                ViewData["Message"] = SharedWorkspace.Resources.Language.Resources.AD_Saved;
            }

            return base.View("Index", model);
        }

        public ActionResult UpdateNow()
        {
            base.ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            base.ViewBag.isofficepurchase = true;
            base.ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            base.ViewBag.showbilling = false;

            var sync = new AdSync();
            // A failing sync is shown on the page and logged through Elmah instead of ending the
            // request.
            try
            {
                sync.Sync();
            }
            catch (Exception ex)
            {
                ViewData["Message"] = "Error durring active directory sync: " + ex.Message;
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
            }

            // This check runs after the try block, so the license-exceeded message replaces any
            // sync error message set above.
            if (sync.LicenseExceeded)
            {
                ViewData["Message"] = OnlineBase.Resources.Language.Emails.License_Count_Exceeded;
            }

            return View("updated");
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult DeleteRemovedUsers(int users)
        {
            ADModel model = new ADModel();

            // Users are deleted only when the posted count equals the current number of removed
            // users; on a mismatch nothing is deleted and the redirect still happens.
            if (model.DeletedUsers.Count == users)
            {
                foreach (LicenseBase.JSON.JSONUserExtended u in model.DeletedUsers)
                {
                    UserAction u2 = new UserAction(u.UserId);
                    u2.Delete(true);
                }
            }
            return RedirectToAction("Index");
        }
    }
}
