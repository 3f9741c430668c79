/*
 * Sends collaboration invitation mails for a shared file or folder, choosing the link by
 * application. It also offers two GET actions that send test mails to a given address.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using LicenseBase.Models;
using OnlineBase;
using OnlineBase.Models;

namespace LicenseBase.Controllers
{
    public class MailApiController : BaseApiController
    {
        [HttpPost]
        public IHttpActionResult SendColaboratorMail(List<string> recipients, string message, string itemname, bool isfile, string path = null, Guid? itemid = null, string language = null, Applications app = Applications.MVO)
        {
            var currentUser = User.Identity.Name;

            // MVO, or an app value cast to -1, links to the site root with the folder as query
            // string, and AbsoluteUri escapes characters such as spaces, e.g. folder "a b" becomes
            // "?folder=a%20b"; other apps link to the fixed MVO root.
            if(app == Applications.MVO || (int)app == -1)
            {
                path = Settings.GetSiteRoot() + "?folder=" + path;
                path = new Uri(path).AbsoluteUri;
            }
            else if (isfile)
            {
                // A null itemid converts to an empty string, so the link then ends in "map/".
                path = ALTALIXBase.ALTALIXSettings.MVOHardcodedRootUrl + "map/" + itemid.ToString();
            }
            else
            {
                path = ALTALIXBase.ALTALIXSettings.MVOHardcodedRootUrl;
            }

            if (isfile)
            {
                MailAction.SendCollaboratorFile(recipients, message, itemname, path, itemid, language, app);
            }
            else
            {
                MailAction.SendCollaboratorFolder(recipients, message, itemname, path,itemid,language, app);
            }

            return Ok();
        }

        [HttpGet]
        public string TestMails(string email)
        {
            MailAction.SendAllMails(email);
            return "Success";
        }

        [HttpGet]
        public string TestMVOMails(string email)
        {
            MailAction.SendMVOMail(email);
            return "Success";
        }
    }
}
