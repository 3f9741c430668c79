/*
 * Serves the help pages. Each action reads four fields from the signed-in user's database record
 * through UserLogin.CurrentUser, copies them into ViewBag and renders the view that MVC finds from
 * the action's name. The actions keep no state of their own and can be called in any order; their
 * only input is the current user. All thirteen actions set the same four ViewBag keys, so every
 * help page gets the same flag values.
 */
using LicenseBase.Db.Action;
using System;
using System.Web;
using System.Web.Mvc;
using WorkServer;

namespace SharedWorkspace.Controllers
{
    /// <summary>
    /// Every action reads UserLogin.CurrentUser.DbUser four times, so the current user must be
    /// resolvable whenever a help page is requested.
    /// </summary>
    public class HelpController : BaseController
    {
        public ActionResult Index()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            // forcepassword and acceptedeula are copied as stored and are not changed here.
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            // forcename is true when the stored name is shorter than two characters. For example,
            // "J" (length 1) gives true, "Jo" (length 2) gives false, and an empty name gives
            // true.
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            // View() with no name renders the view named after the action, here Index, which MVC
            // looks for under the Help views folder.
            return View();
        }

        public ActionResult CreateNewFolder()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            // Same four flags as Index, with forcename worked out by the same length check.
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            return View();
        }

        public ActionResult Interface()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            // The rendered view is Interface, found by the same naming convention.
            return View();
        }

        public ActionResult DeletingFolders()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            return View();
        }

        public ActionResult AdministratorManageGroups()
        {
            // isadmin here is the user's Admin value, copied unchanged into the view data.
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            return View();
        }

        public ActionResult AdministratorManageUsers()
        {
            // Same four flags as the other actions, read from the same current user.
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            return View();
        }

        public ActionResult DeletingAFile()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            // Because no model is passed, the view sees only these ViewBag values.
            return View();
        }

        public ActionResult MovingAFile()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            return View();
        }

        public ActionResult MovingASharedFile()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            // The two-character threshold here must stay the same as in the other actions, so
            // forcename agrees on every help page.
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            return View();
        }

        public ActionResult SharingAFile()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            return View();
        }

        public ActionResult SharingAFolder()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            // Each read goes through UserLogin.CurrentUser again rather than reusing one local
            // copy.
            return View();
        }

        public ActionResult TaskTab()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            // The rendered view is TaskTab.
            return View();
        }

        public ActionResult UploadingAFile()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            // The rendered view is UploadingAFile; as with every other action, a view under that
            // name must exist for it to render.
            return View();
        }
    }
}
