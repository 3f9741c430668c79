/*
 * Lists the external login providers linked to the current user, lists every provider configured
 * in the OWIN authentication pipeline, and unlinks one provider from the current user.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Web.Http;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using LicenseBase.JSON;
using LicenseBase.JSON.Cleverbridge;
using LicenseBase.Security;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Newtonsoft.Json;
using OnlineBase.Models;

namespace LicenseBase.Controllers
{
    public class ExternalLoginApiController : BaseApiController
    {
        [HttpGet]
        public IHttpActionResult UserList()
        {
            var list = JSONExternalLoginEntry.Get(ExternalLoginAction.GetExternalLoginsByUser(UserId));
            return Ok(list);
        }

        [HttpGet]
        public IHttpActionResult List()
        {
            var list = new List<JSONExternalLoginEntry>();
            // Each entry carries only the provider caption, and the list is sorted by that
            // caption.
            foreach (var entry in Request.GetOwinContext().Authentication.GetExternalAuthenticationTypes().OrderBy(i => i.Caption))
            {
                list.Add(new JSONExternalLoginEntry() { Provider = entry.Caption });
            }
            return Ok(list);
        }

        [HttpPost]
        public IHttpActionResult Remove(string Provider)
        {
            // A provider that is not linked returns "ok" just like a successful removal, so
            // repeating the call is harmless.
            var externalLogin = ExternalLoginAction.GetExternalLogin(UserId, Provider);
            if(externalLogin != null) { 
                ExternalLoginAction.DeleteExternalLogin(externalLogin);
            }
            return Ok("ok");
        }
    }
}
