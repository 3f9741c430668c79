/*
 * Returns plain "ok" only when the argument splits on '/' into three or more parts, the second is
 * an integer and the third matches a fixed key; any other input fails the request.
 */
using LicenseBase.Db.Action;
using LicenseBase.JSON;
using LicenseBase.Models;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using System;
using System.Net.Mail;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;

namespace SharedWorkspace.Controllers
{
    public class ArkController : Controller
    {
        [ValidateInput(false)]
        public ActionResult Index(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                throw new HttpException(400, "Bad Request");
            }
            var args = arg.Split('/');
            if (args.Length < 3)
            {
                throw new HttpException(400, "Bad Request");
            }

            // For "a/12/k" this parses 12; a non-numeric part makes int.Parse throw instead of
            // giving a 400.
            var id = int.Parse(args[1]);

            var hash = args[2];

            if (hash != "ARK_KEY_PLACEHOLDER")
            {
                throw new HttpException(400, "Bad Request");
            }

            return Content("ok");
        }
   }
}
