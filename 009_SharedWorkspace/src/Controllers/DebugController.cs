/*
 * Builds a diagnostic view of one stored file. Index only renders the debug page with the current
 * user's EULA flag. File loads the file by id, resolves owner and last-modifier names, and fills a
 * FileDebug model. When a presence document opens for the file, it first removes inactive users,
 * then lists online users and the live document parts with their states. Otherwise it lists parts
 * from the stored file, all marked Unaffected. Parts are sorted by name before the ViewFile view
 * renders.
 */
using SharedWorkspace.Models;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using StorageBase.Db.Action;
using StorageBase.Db.Model;
using StorageBase.Db.LazyLoad;
using Acc = WorkServer.Db.Action;

namespace SharedWorkspace.Controllers
{
    public class DebugController : Controller
    {
        public ActionResult Index() {
            // Reads CurrentUser.DbUser without null checks, so the page needs a logged-in user
            // with a loaded database record.
            ViewBag.acceptedeula = LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            return View();
        }

        public ActionResult File(Guid id) {          

            var file = new FileLazyLoaded(FileAction.Get(id));
            // Unlike Index, this action sets the EULA flag to true instead of reading it from the
            // user.
            ViewBag.acceptedeula = true;

            var fileDebug = new SharedWorkspace.Models.FileDebug() {
                Id = file.Id,
                Name = file.Name,
                Owner = LicenseBase.Db.Action.UserAction.Get(file.User_Id).Name,
                Revision = file.Revision,
                Size = file.Size,
                LastModified = file.ModifyDate,
                LastModifiedBy = LicenseBase.Db.Action.UserAction.Get(file.ModifyByUserId).Name,
                Binary = file.Binary,
                Parts = new List<FileDebug.PartDebug>(),
                OnlineUsers = new List<FileDebug.UserDebug>()
                };

                // A null result sends the code to the else branch, which has no presence data and
                // reads parts from the stored file.
                Acc.DocumentPresenceAction doc = Acc.DocumentPresenceAction.Open(id, true);
                if (doc != null)
                {
                    // Runs before presence is read, so the online list only shows users the
                    // presence document still holds after pruning.
                    doc.RemoveInactiveUsers();
                    var presenses = WorkServer.Db.WorkServerContext.Current.GetDocumentUserPresence(id);

                    foreach (var p in presenses)
                    {
                        var userId = p.UserId;
                        // Looks up the user once per presence entry, so the number of lookups
                        // grows with the number of online users.
                        var user = LicenseBase.Db.Action.UserAction.Get(userId);
                        var userDebug = new SharedWorkspace.Models.FileDebug.UserDebug() {
                            Id = userId,
                            Name = user.Name,
                            Email = user.Email,
                            TimeOut = p.TimeOut
                        };
                        fileDebug.OnlineUsers.Add(userDebug);
                    }

                    // Live parts carry their own State. The fallback branch has no such state and
                    // uses a fixed value.
                    var parts = doc.GetDocumentParts();
                    foreach (var part in parts)
                    {
                        fileDebug.Parts.Add(new SharedWorkspace.Models.FileDebug.PartDebug()
                        {
                            Id = part.Id,
                            Name = part.Name,
                            Revision = part.Revision,
                            Size = part.Size,
                            State = part.State
                        });
                    }
                }
                else          
                {
                    var parts = file.Parts;
                    foreach (var part in parts)
                    {
                        fileDebug.Parts.Add(new SharedWorkspace.Models.FileDebug.PartDebug()
                        {
                            Id = part.Id,
                            Name = part.Name,
                            Revision = part.Revision,
                            Size = part.Size,
                            State = WorkServer.Db.Model.DocumentPart.StateType.Unaffected //Unaffected since we don't know whether it is unchanged
                        });
                    }
                }

            // Sorting applies to parts from either branch, so the view always gets them in Name
            // order.
            fileDebug.Parts.Sort((FileDebug.PartDebug a, FileDebug.PartDebug b) => { return a.Name.CompareTo(b.Name); });
            return View("ViewFile", fileDebug);
        }
    }
}
