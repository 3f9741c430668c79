/*
 * Serves the workspace's main page, a file sharing management page and a build number endpoint.
 * Index writes a year-long debug cookie and passes flags from the current user's database record
 * to the view. Sharings signs a user in from an email and password carried in the request, then
 * builds the same sharing model that SharingsNew builds from the current user id. Both sharing
 * actions set the thread culture from the lan parameter first, so the view renders in that
 * language. Build reports the executing assembly's version as JSON.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Dapper;
using LicenseBase.Db.Action;
using Pelvilin.AltaLin;
using Newtonsoft.Json;
using OnlineBase;
using SharedWorkspace.Attributes;
using SharedWorkspace.Models;
using StorageBase;
using StorageBase.Db.Action;
using StorageBase.Db.Model;
using StorageBase.JSON;
using File = StorageBase.Db.Model.File;
using LicenseBase.Db.Model;

namespace SharedWorkspace.Controllers
{
    public class HomeController : BaseController
    {
        //
        // GET: /Home/
        public ActionResult Index(string id = null, string folder = "")
        {
            var uri = HttpContextFactory.Current.Request.Url;

            // Save a cookie the contains debug status
            var cookie = new HttpCookie("SharedWorkspaceDebug");
            // The cookie is set to "true" only when id is exactly "debug"; any other id, including
            // none, sets it to "false", so each visit to Index overwrites the previous debug
            // setting.
            if (id != null && id.CompareTo("debug") == 0)
            {
                cookie.Value = "true";
            }
            else
            {
                cookie.Value = "false";
            }
            cookie.Expires = DateTime.Now.AddYears(1);
            Response.Cookies.Add(cookie);
            
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.folder = folder;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            // Tells the view to ask for a name when the stored name has fewer than two characters,
            // e.g. an empty name or "A".
            ViewBag.forcename = UserLogin.CurrentUser.DbUser.Name.Length < 2;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            return View();
        }

        //
        // GET: /Home/Contact
        public ActionResult Contact()
        {
            return View();
        }

        //
        // Show sharing management controller.
        // GET: /Home/Sharings
        [AllowAnonymous]
        public ActionResult Sharings(Guid? fileid, string email, string password, string lan, float zoom = 1)
        {
            // Both a file id and an email are required; without either, the request ends with 400
            // before any culture or login work.
            if (!fileid.HasValue || string.IsNullOrEmpty(email))
            {
                return new HttpExceptionNoElmah((int)HttpStatusCode.BadRequest, "Bad Request");
            }
            try
            {
                // Culture falls back to English and is applied to the current thread, so resource
                // lookups for the rendered view use it; an unknown culture name makes the
                // CultureInfo constructor throw, and the AccessDenied handler does not catch that.
                if (string.IsNullOrEmpty(lan)) lan = "en";
                Thread.CurrentThread.CurrentCulture = new CultureInfo(lan);
                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

                // A null result skips to the HttpException below, which is not caught here, while
                // an AccessDenied from any call in the block becomes a 401 response.
                var dbUser = UserAction.LoginUser(email, password, true);
                if (dbUser != null) // Force new login
                {
                    var fileAction = FileAction.Get(fileid.Value);
                    // User needs to login since the login has changed or it is not loggedin
                    Pelvilin.AltaLin.Auth.SignIn(email, password);

                    // The view model pairs the user's associates with everyone who has access to
                    // the file, excluding its owner.
                    var userAndSharing = new UserAndSharing
                    {
                        Associates = new UserAction(base.UserId).GetAssociates(),
                        Sharing = new FileSharingAction(fileid.Value).GetUsersWithAccessNoOwner()
                    };
                    var jsonFile = new FileAction(fileid.Value).GetJsonFile(false);
                    var test = new JavaScriptSerializer().Serialize(jsonFile);
                    // Removes every backslash-quote sequence from the serialized JSON before it is
                    // handed to the view.
                    test = test.Replace("\\\"", "");
                    ViewBag.file = test;
                    ViewBag.zoom = zoom;
                    return View(userAndSharing);
                }
                throw new HttpException(); 
            }
            catch (UserAction.AccessDenied)
            {
                return new HttpExceptionNoElmah((int)HttpStatusCode.Unauthorized, "Access Denied");
            }
        }


        /// <summary>
        /// Uses the same view and model as Sharings, but takes no credentials from the request and
        /// passes the serialized JSON to the view unaltered.
        /// </summary>
        public ActionResult SharingsNew(Guid? fileid,  string lan, float zoom = 1)
        {
            try
            {
                if (string.IsNullOrEmpty(lan)) lan = "en";
                Thread.CurrentThread.CurrentCulture = new CultureInfo(lan);
                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
                var x=  FileAction.Get(fileid.Value);
                var userAndSharing = new UserAndSharing
                {
                    Associates = new UserAction(base.UserId).GetAssociates(),
                    Sharing = new FileSharingAction(fileid.Value).GetUsersWithAccessNoOwner()
                };
                var jsonFile = new FileAction(fileid.Value).GetJsonFile(false);
                var x1= new JavaScriptSerializer().Serialize(jsonFile);
                ViewBag.file = x1;
                ViewBag.zoom = zoom;
                return View("Sharings",userAndSharing);
            }
            catch (UserAction.AccessDenied)
            {
                return new HttpExceptionNoElmah((int)HttpStatusCode.Unauthorized, "Access Denied");
            }
        }

        [AllowAnonymous]
        public ActionResult Build()
        {
            var asm = Assembly.GetExecutingAssembly();
            string version = asm.GetName().Version.ToString();
            var dictionary = new Dictionary<string, string> { { "build", version } };
            string[] array = version.Split(new[] { '.' });
            dictionary.Add("b1", array[0]);
            dictionary.Add("b2", array[1]);
            dictionary.Add("b3", array[2]);
            dictionary.Add("b4", array[3]);
            // AllowGet is needed because MVC refuses JSON responses to GET requests by default.
            return Json(dictionary, "application/json", JsonRequestBehavior.AllowGet);
        }
    }
}
