/*
 * Serves the signed-in user's settings pages. Each action copies account flags such as admin and
 * EULA acceptance from UserLogin.CurrentUser into ViewBag before rendering. Transfer's GET action
 * prefills a MigrateModel, and its POST action builds a WorkspaceMigration from the submitted
 * credentials, subscribes to DoneEvent and runs Migrate. Known migration exceptions become
 * model-state errors through AddErrors, and the form is shown again; a run without exceptions
 * renders the "Migrating" view.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using OnlineBase.Resources.Language;
using LicenseBase.Security;
using PelviLin.CronJob;
using Microsoft.Owin.Security;
using SharedWorkspace.Resources.Language;
using SharedWorkspace.Migration;
using SharedWorkspace.Models;

namespace SharedWorkspace.Controllers
{
    public class MySettingsController : BaseController
    {
        [Authorize]
        public ActionResult Index()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.limitedaccess = UserLogin.CurrentUser.LimitedAccess;
            ViewBag.name = UserLogin.CurrentUser.Name;
            ViewBag.email = UserLogin.CurrentUser.Email;
           
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.userid = UserLogin.CurrentUser.Id;
            // IsAD is true only when ADConfig.GetThis returns a non-null configuration.
            ViewBag.IsAD = ADConfig.GetThis() != null;
            return View();
        }
        
        [Authorize]
        public ActionResult Transfer()
        {

            MigrateModel model = new MigrateModel();
            ViewBag.limitedaccess = UserLogin.CurrentUser.LimitedAccess;
            ViewBag.acceptedeula = UserLogin.CurrentUser.AcceptedSWSEULA;
            // Only Email is set here, so the form opens with the current user's address already
            // filled in.
            model.Email = UserLogin.CurrentUser.Email;
            return View(model);
        }

        // POST: /MySettings/Transfer

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Transfer(MigrateModel model)
        {
            
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;

            var migration = new WorkspaceMigration(model.Email, model.Password);
            // The handler is subscribed before Migrate runs, so a DoneEvent raised during or after
            // that call reaches it.
            migration.DoneEvent += migration_DoneEvent;

            // Each of the four caught exception types maps to one localized message, and the same
            // model is returned so the user can correct the input. Any other exception leaves this
            // action uncaught.
            try
            {
                migration.Migrate();
            }
            catch (WorkspaceMigration.LoginFailed)
            {
                var result = new IdentityResult(new[] { Resources.Language.Resources.Wrong_email_or_password });
                AddErrors(result);
                return View(model);
            }
            catch (WorkspaceMigration.QuotaExceeded)
            {
                var result = new IdentityResult(new[] {ErrorMessages.Not_enough_space});
                AddErrors(result);
                return View(model);

            }
            catch (WorkspaceMigration.MigrationExist)
            {
                var result = new IdentityResult(new[] { ErrorMessages.Migration_already_exists });
                AddErrors(result);
                return View(model);
            }
            catch (WorkspaceMigration.MigrationInProgress)
            {
                var result = new IdentityResult(new[] { ErrorMessages.Migration_already_in_progress });
                AddErrors(result);
                return View(model);
            }
            // This is reached only when Migrate returns without throwing, and the migration object
            // becomes the view's model.
            return View("Migrating", migration);
        }

        /// <summary>
        /// Renders "StatusDone" without inspecting any migration state; it sets only the ViewBag
        /// flags.
        /// </summary>
        public ActionResult Status()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            return View("StatusDone");
        }

        private void migration_DoneEvent(WorkspaceMigration miration)
        {

        }

        /// <summary>
        /// Only renders the view with the ViewBag flags; nothing is deleted in this action.
        /// </summary>
        public ActionResult DeleteMe()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            return View();
        }

        private void AddErrors(IdentityResult result)
        {
            foreach (var error in result.Errors)
            {
                // The empty key makes each message a model-level error rather than one tied to a
                // field, so a validation summary displays it.
                ModelState.AddModelError("", error);
            }
        }
    }
}
