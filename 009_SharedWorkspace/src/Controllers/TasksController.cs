/*
 * Renders the tasks page, passing the current user's admin, forced-password and EULA flags to the
 * view, plus a flag that asks for a name when the stored one is too short.
 */
using System;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using StorageBase.Db.Model;
using StorageBase.Db;
using StorageBase.Db.Action;
using StorageBase.JSON;
using ALTALIXBase;
using System.Net.Mail;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace SharedWorkspace.Controllers
{
    public class TasksController : BaseController
    {
        public ActionResult Index()
        {
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            // A name of zero or one characters forces the name prompt. A null Name would throw
            // here.
            ViewBag.forcename = (UserLogin.CurrentUser.DbUser.Name.Length < 2);
            return View();
        }
    }
}
