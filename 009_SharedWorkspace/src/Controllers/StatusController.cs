/*
 * Supplies MVC endpoints for a status page. Each action first passes the request through the
 * maintenance security check and returns 401 when it fails. Localhost renders the server list,
 * OpenDocumentStatus renders one document's row with its open users and latest timeout, and Status
 * probes a URL and answers "online" or "offline". The certificate callback used by the probe is
 * attached to the process-wide ServicePointManager only for the duration of one request.
 */
using ALTALIXBase;
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Web.Mvc;
using System.Web.SessionState;
using OnlineBase.Db;
using StorageBase.Db;
using StorageBase.Db.Action;
using StorageBase.Db.Model;
using DapperExtensions;
using SharedWorkspace.Models;

namespace SharedWorkspace.Controllers
{
    /// <summary>
    /// Output caching is disabled, so every status request runs live.
    /// </summary>
    [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
    public class StatusController : BaseController
    {
        public ActionResult Localhost()
        {
            // The current user's EULA flag is read before the security check runs.
            ViewBag.acceptedeula = LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;

            if (!SecurityCheck(Request))
            {
                return new HttpUnauthorizedResult();
            }
            ServerStatusModel serverStatusModel = new ServerStatusModel();

            // The model lists only this instance, under a fixed label with its public URL. The
            // "index" view then checks each listed server.
            string HOST = ALTALIXSettings.GetPublicUrl();
            serverStatusModel.AddServer("localhost", HOST);

            return View("index", serverStatusModel);
        }



        /// <summary>
        /// Returns an HTML fragment for one table row, either from the DocStatus view or as a
        /// single cell spanning five columns. With removeinactiveusers set, inactive presence
        /// entries are pruned first.
        /// </summary>
        public ActionResult OpenDocumentStatus(Guid fileid, bool removeinactiveusers = false)
        {
            if (!SecurityCheck(Request))
            {
                return new HttpUnauthorizedResult();
            }

            // A file with no OpenDocument record is treated as not open and gets a placeholder
            // cell.
            OpenDocument openDocument = StorageContext.Current.Connection.Get<OpenDocument>(fileid);
            if (openDocument == null)
            {
                return Content("<td colspan='5'>-</td>");
            }

            // Ticks 0 is the earliest DateTime, so any real presence or document timeout replaces
            // it. The result is the latest timeout seen.
            DateTime timeout = new DateTime(0);
            string users = "";

            FileAction fileAction = new FileAction(fileid);
            // Runs the file read under a login scope for the file's user. Disposing the scope at
            // the end of the using block ends it.
            using (new LicenseBase.Db.Action.UserLogin.Scope(LicenseBase.Db.Action.UserAction.Get(fileAction.User_Id)))
            {
                var jsonfile = fileAction.GetJsonFile(false);

                try
                {
                    // The work server connection is reset before the presence record is opened.
                    WorkServer.Db.WorkServerContext.ResetConnection();
                    WorkServer.Db.Action.DocumentPresenceAction documentPresenceAction = WorkServer.Db.Action.DocumentPresenceAction.Open(fileid, true);

                    if (documentPresenceAction != null)
                    {
                        if (removeinactiveusers)
                        {
                            // When pruning leaves no active users, the document is reported closed
                            // and the view is skipped.
                            if (documentPresenceAction.RemoveInactiveUsers() == false)
                            {
                                return Content("<td colspan='5'>No active users - document has been closed</td>");
                            }
                        }

                        // Builds a "name, " list of users and keeps the latest timeout. For
                        // example, users A and B produce "A, B, ", which the Trim calls below
                        // reduce to "A, B".
                        foreach (WorkServer.Db.Model.Presence user in WorkServer.Db.WorkServerContext.Current.GetDocumentUserPresence(fileid))
                        {
                            string username = user.UserDisplayName;
                            users += username + ", ";
                            if (user.TimeOut > timeout)
                            {
                                timeout = user.TimeOut;
                            }
                        }
                        // The document's own timeout also counts, so the row shows the later of
                        // the document and user timeouts.
                        if (documentPresenceAction.Document.TimeOut > timeout)
                        {
                            timeout = documentPresenceAction.Document.TimeOut;
                        }
                    }
                }
                catch (WorkServer.Db.Action.DocumentAction.TimeoutOpen)
                {
                    // A presence-open timeout or any other error replaces the user list with a
                    // marker, but the row is still rendered with the other fields.
                    users = "*TIMEOUT*";
                }
                catch (Exception error)
                {
                    users = "ERROR: " + error.Message;
                }

                // The work unit supplies the data center column. This lookup is outside the try
                // block, so a failure here is not caught.
                WorkUnit workUnit = StorageContext.Current.Connection.Get<WorkUnit>(openDocument.WorkUnit_Id);
                ServerStatusModel.WorkingDoc serverStatusModel = new ServerStatusModel.WorkingDoc
                {
                    Id = fileid,
                    Name = fileAction.Name,
                    Owner = jsonfile.OwnerName,
                    OpenBy = users.Trim().Trim(','),
                    State = openDocument.State,
                    DataCenter = workUnit.DataCenter,
                    TimeOut = timeout
                };
                return View("DocStatus", serverStatusModel);
            }

        }


        /// <summary>
        /// Requests the URL with GET and returns "online" only when the body is exactly "OK". Any
        /// other body, and any exception, yields "offline".
        /// </summary>
        public ActionResult Status(string url)
        {
            if (!SecurityCheck(Request))
            {
                return new HttpUnauthorizedResult();
            }

            // The same delegate instance is added and removed, so the finally block detaches
            // exactly what was attached.
            RemoteCertificateValidationCallback certDelegate = new RemoteCertificateValidationCallback(ValidateRemoteCertificate);

            try
            {
                //make the certificate validation check lenient:
                ServicePointManager.ServerCertificateValidationCallback += certDelegate;

                // WebRequest.Create throws for a null or malformed url, which the empty catch
                // turns into "offline".
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.ContentLength = 0;

                using (Stream webStream = request.GetResponse().GetResponseStream())
                {

                    using (StreamReader responseReader = new StreamReader(webStream))
                    {
                        string response = responseReader.ReadToEnd();

                        if (response == "OK")
                        {
                            return Content("online");
                        }
                        else
                        {
                            return Content("offline");
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                // ServerCertificateValidationCallback is static, so it is detached even on
                // failure. Otherwise it would keep applying to every later HTTPS request in the
                // process.
                ServicePointManager.ServerCertificateValidationCallback -= certDelegate;
            }

            return Content("offline");
        }

        /// <summary>
        /// Accepts a certificate with no policy errors. It also accepts one whose only error is a
        /// name mismatch when the subject contains the fixed site name. Any other error combination
        /// is rejected, because policyErrors is compared by equality.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors)
        {
            bool result = policyErrors == SslPolicyErrors.None;

            if (policyErrors == SslPolicyErrors.RemoteCertificateNameMismatch && cert.Subject.ToLower().Contains("www.sharedworkspace.example"))
            {
                result = true; // Valid
            }

            return result;
        }


        /// <summary>
        /// This is virtual so the check can be replaced in a subclass. By default it delegates to
        /// MaintenanceController.
        /// </summary>
        public virtual bool SecurityCheck(HttpRequestBase Request)
        {
            return MaintenanceController.SecurityCheck(Request);
        }

    }
}
