/*
 * Runs a single HTTP endpoint that reads the "action" query parameter and dispatches it to folder,
 * document, document-part, user and version operations. It also turns exceptions into HTTP status
 * codes and status descriptions. Most handlers call Authorize first and return an empty result
 * when it fails, then act for the user in UserLogin.CurrentUser. Document handlers get the live
 * document from DocumentAction.OpenOrConnect, and several call ConnectServerHub beforehand so the
 * hub connection uses this request's base URL. Part requests are routed by HTTP verb through
 * DoPartVerb, and DocumentNotify long-polls for changes newer than a revision sent by the client.
 */
using DapperExtensions;
using OnlineBase;
using OnlineBase.Db;
using OnlineBase.Model;
using OnlineBase.Security;
using StorageBase.Db.Action;
using StorageBase.Db.Model;
using StorageBase.JSON;
using System;
using System.Linq;
using System.Web.Mvc;
using System.Web;
using WorkServer.Db.Action;
using WorkServer.Db.Model;
using WorkServer.JSON;

namespace WorkServer.Controllers
{
    public class ActionController : WorkBaseController
    {
        /// <summary>
        /// Build threshold used by GetVersion: a client reporting version 6.0 with a lower build
        /// number gets an update message.
        /// </summary>
        private readonly int LATESTMWBUILD = 3571;

        /// <summary>
        /// The method argument is ignored. The query-string value decides the action, and it is
        /// matched without regard to case. GUID parameters read with new Guid throw on a missing or
        /// malformed value, and the generic catch below reports that as 500.
        /// </summary>
        public async System.Threading.Tasks.Task<ActionResult> Index(string action = "")
        {
            action = Request.QueryString["action"];
            if (action == null)
                throw new HttpException(400, "Bad arguments");

            try
            {
                switch (action.ToLower())
                {
                    case "version":
                        return GetVersion();

                    case "userme":
                        return UserMe();

                    case "home":
                        return Home();

                    case "folderlist":
                        // FolderList needs a parseable folderid. The "new" actions use Folderid
                        // instead, which yields null for a missing or invalid value.
                        return FolderList(new Guid( Request.QueryString["folderid"]));

                    case "documentnew":
                        return DocumentNew(Folderid("folderid"), Request.QueryString["name"]);

                    case "documentopen":
                        return DocumentOpen(new Guid(Request.QueryString["docid"]), "MVDesktop");

                    case "documentremovependingparts":
                        return DocumentRemovePendingParts(new Guid(Request.QueryString["docid"]));

                    case "documentusers":
                        return DocumentUsers(new Guid(Request.QueryString["docid"]));

                    case "documentpart":
                        return await DocumentPart(new Guid(Request.QueryString["docid"]));

                    case "documentnotify":
                        return await DocumentNotify(GuidExtrension.String2Guid(Request.QueryString["docid"]));

                    case "documentclose":
                        return DocumentClose(new Guid(Request.QueryString["docid"]));

                    case "documentremovepresenseandsave":
                        return DocumentRemovePresenseAndSave(new Guid(Request.QueryString["docid"]));

                    case "documentxmlchanges":
                        return DocumentXMLChanges(new Guid(Request.QueryString["docid"]));

                    case "userlist":
                        return UserList();

                    case "folderdelete":
                        return FolderDelete(new Guid(Request.QueryString["folderid"]));

                    case "foldernew":
                        return FolderNew(Request.QueryString["name"], Folderid("folderid"));

                    case "folderrename":
                        return FolderRename(Request.QueryString["name"], new Guid(Request.QueryString["folderid"]));

                    case "filedelete":
                        return DocumentDelete(new Guid(Request.QueryString["docid"]));

                    case "filedeletebyname":
                        return FileDeleteByName(Request.QueryString["name"], Folderid("folderid"));

                    case "filerename":
                        return DocumentRename(new Guid(Request.QueryString["docid"]), Request.QueryString["name"]);

                    case "openfile":
                        return OpenFile(new Guid(Request.QueryString["fileid"]));

                }
            }
            catch (OnlineBase.Security.DBAccess.SecurityException ex)
            {
                // Setting the status can itself throw, for example once headers are already sent.
                // In that case the response is ended instead.
                try
                {
                    Response.StatusCode = 403;
                    Response.StatusDescription = System.String.IsNullOrEmpty(ex.Message) ? "forbidden" : ex.Message;
                    return Content(Response.Status);
                }
                catch
                {
                    Response.End();
                }
            }
            catch (HttpException ex)
            {
                // A HttpExceptionEx is first given the response to act on, before the status code
                // and description are set below.
                if (ex is HttpExceptionEx)
                    ((HttpExceptionEx)ex).HandleException(Response);

                try
                {
                    Response.StatusCode = ex.GetHttpCode();
                    // The exception message is preferred. The HTML error message is used only when
                    // the message is null.
                    Response.StatusDescription = ex.Message != null ? ex.Message : ex.GetHtmlErrorMessage();
                }
                catch
                {
                    Response.End();
                }
                return new EmptyResult();
            }
            catch (System.IO.FileNotFoundException ex)
            {
                // A missing file is logged and returned as 404, with the exception message as the
                // status description.
                ElmahEx.Log(ex);
                Response.StatusCode = 404;
                string msg = "";
                if (!System.String.IsNullOrEmpty(ex.Message))
                    msg += ex.Message;
                Response.StatusDescription = msg;
                return Content(Response.Status);
            }
            catch (Exception ex)
            {
                ElmahEx.Log(ex);

                Response.StatusCode = 500;
                string msg = "";
                if (!System.String.IsNullOrEmpty(ex.Message))
                    msg += ex.Message;
                // Example: a message "Update failed" with an inner message "Timeout" gives the
                // description "Update failed, InnerException: Timeout".
                if (ex.InnerException != null && !System.String.IsNullOrEmpty(ex.InnerException.Message))
                    msg += ", InnerException: " + ex.InnerException.Message;
                Response.StatusDescription = msg;
                return Content(Response.Status);
            }
            // Reached only when no case in the switch matched. This throw is outside the try, so
            // the catches above do not convert it.
            throw new HttpException(400, "Action " + action + " not found");
        }

        /// <summary>
        /// Returns null instead of throwing when the parameter is absent or its value is not a
        /// valid GUID, so callers can treat both as "no folder".
        /// </summary>
        public Guid? GuidOrNull(string paramname)
        {
            if (!(Request.QueryString.AllKeys.Contains(paramname)))
                return null;

            Guid test;
            if (Guid.TryParse(Request.QueryString["folderid"], out test))
                return test;

            return null;
        }

        /// <summary>
        /// Clients use the current user's own id for their personal root, as FolderList shows. Here
        /// that id is turned into null, the same value given when no folder is specified.
        /// </summary>
        public Guid? Folderid(string paramname)
        {
            var guidorNull = GuidOrNull(paramname);

            if (guidorNull != null && (Guid)guidorNull == LicenseBase.Db.Action.UserLogin.CurrentUser.Id)
                guidorNull = null;
            
            return guidorNull;

        }

        protected override void OnException(ExceptionContext filterContext)
        {
            base.OnException(filterContext);
        }

        public ActionResult Home()
        {
            if (!Authorize())
                return new EmptyResult();

            var jhome = Db.Action.FolderXmlAction.GetHome();
            return ReturnResult(jhome, "text/xml");
        }

        public ActionResult FolderList(Guid folderid)
        {
            if (!Authorize())
                return new EmptyResult();

            var me = LicenseBase.Db.Action.UserLogin.CurrentUser;
            JSONFolderList jfolderlist;
            // The user's own id selects the personal documents list instead of a lookup of a
            // folder by id.
            if (folderid == me.Id)
                jfolderlist = Db.Action.FolderXmlAction.GetMyDocumentsFolderList();
            else
            {
                FolderXmlAction folderxml = new Db.Action.FolderXmlAction(folderid);
                jfolderlist = folderxml.GetFolderList();
            }

            ActionResult result = base.ReturnResult(jfolderlist, "text/xml");

            return result;

        }

        public ActionResult DocumentNew(Guid? folderid, string name)
        {
            if (!Authorize())
                return new EmptyResult();

            // The hub connection is set up before the new document is opened, as in the other
            // handlers that open documents.
            ConnectServerHub();

            if (!DocumentAction.SpaceForFile(10240))  //file with length 0 kB + 10 kB overhead
                throw new HttpExceptionEx(460, "Storage quota exceeded", HttpExceptionEx.ExceptionIdEnum.Err091StorageQuotaExceeded);

            // The file is created in folderid, which may be null, and is then opened at once. The
            // client receives only the new id, as plain text.
            JSONFile file = StorageBase.Db.Action.FileAction.CreateNewFile(name, folderid, false, null, false, false);

            DocumentAction.OpenOrConnect(file.Id);
            return base.Content(file.Id.ToString());
        }

        public ActionResult DocumentOpen(Guid docid, string application = "MVDesktop")
        {
            if (!Authorize())
                return new EmptyResult();

            // No access, a hidden file or a disabled file all give 403. Otherwise the computed
            // access level is copied onto the returned document so the client learns its rights.
            var fa = new FileAction(docid);
            var access = fa.GetAccessForUser(LicenseBase.Db.Action.UserLogin.CurrentUser.Id);
            if (access == AccessType.NA || fa.Hidden || fa.Disabled)
                throw new HttpException(403, "Access denied");


            ConnectServerHub();

            var jdoc = DocumentAction.OpenOrConnect(docid, DocumentAction.DefaultDocumentTimeout).GetJsonDocument();
            jdoc.Access = access;
            return ReturnResult(jdoc, "text/xml");
        }

        private void ConnectServerHub()
        {
            Hubs.ServerHubConnection.Connect(Request.Url.Scheme + "://" + Request.Url.Authority + Url.Content("~/"));
        }

        /// <summary>
        /// Request.Params covers the query string, form, cookies and server variables. When both
        /// partid and partname are present, partid wins. A malformed partid makes Guid.Parse throw,
        /// which Index reports as 500.
        /// </summary>
        public async System.Threading.Tasks.Task<ActionResult> DocumentPart(Guid docid)
        {
            if (!Authorize())
                return new EmptyResult();

            if (Request.Params.AllKeys.Contains("partid"))
            {
                Guid partid = Guid.Parse(Request.Params["partid"]);
                return await DocumentPartById(docid, partid);
            }

            if (Request.Params.AllKeys.Contains("partname"))
            {
                string partname = Request.Params["partname"];
                return await DocumentPartByName(docid, partname);
            }
            throw new InvalidOperationException("no partid or partname specified");
        }

        /// <summary>
        /// A PUT to a name that does not exist yet creates the part first. If anything then fails,
        /// a part created by this request is deleted again, so a failed upload leaves no empty part
        /// behind.
        /// </summary>
        public async System.Threading.Tasks.Task<ActionResult> DocumentPartByName(Guid docid, string partname)
        {
            if (!Authorize())
                return new EmptyResult();

            var da = DocumentAction.OpenOrConnect(docid);

            var part = da.GetPart(partname);

            var verb = Request.HttpMethod.ToUpper();

            var newpart = false;
            try
            {
                if (part == null && verb == "PUT")
                {
                    // StartsWith also accepts values with a suffix, such as "text/xml;
                    // charset=utf-8". Any other content type creates a binary part.
                    var type = Request.ContentType.StartsWith("text/xml") ? PartType.Xml : PartType.Binary;
                    da.CreateNewPart(partname, type);
                    newpart = true;

                    part = da.GetPart(partname);

                }


                var dpa = new DocumentPartAction(part, da.Document);

                return await DoPartVerb(dpa);

            }
            catch (Exception)
            {
                if (newpart)
                    new DocumentPartAction(part, da.Document).DeletePart();
                else
                if (part == null && verb == "GET")
                    throw new System.IO.FileNotFoundException();

                throw;
            }

        }

        /// <summary>
        /// A null partid gives the PartNotFound error. An id that names no part throws a plain
        /// Exception, which Index reports as 500 with the docid and partid in the description.
        /// </summary>
        public async System.Threading.Tasks.Task<ActionResult> DocumentPartById(Guid docid, Guid? partid)
        {
            if (!Authorize())
                return new EmptyResult();

            if (partid == null)
                throw HttpExceptionEx.PartNotFound();

            var da = DocumentAction.OpenOrConnect(docid, DocumentAction.DefaultDocumentTimeout);
            var dpa = new DocumentPartAction(partid.Value, da.Document);

            if (dpa.HasPart() == false )
            {
                throw new Exception("Part does not exist. docid="+docid.ToString()+", partid="+partid.Value.ToString());
            }
            

            return await DoPartVerb(dpa);
        }

        /// <summary>
        /// POST is accepted but does nothing. Any verb other than the four listed throws
        /// InvalidOperationException, which Index turns into 500.
        /// </summary>
        private async System.Threading.Tasks.Task<ActionResult> DoPartVerb(DocumentPartAction dpa)
        {
            switch (Request.HttpMethod.ToUpper())
            {
                case "GET":
                    return await GetPartAsync(dpa);

                case "PUT":
                    return PutPart(dpa);

                case "POST":
                    return new EmptyResult();

                case "DELETE":
                    dpa.DeletePart();
                    return Content("");
            }
            throw new InvalidOperationException();
        }

        protected ActionResult PutPart(DocumentPartAction dpa)
        {
            // Only the presence of the Transaction header matters; its value is never read. The
            // revision defaults to 0 when the Revision header is missing, and a non-numeric value
            // makes Int32.Parse throw.
            var trans = Request.Headers.AllKeys.Contains("Transaction");
            var revision = 0;
            if (Request.Headers.AllKeys.Contains("Revision"))
                revision = Int32.Parse(Request.Headers["Revision"]);

            JSONDocumentRevision jdocrev;
            // An XML body is handed to PutPartXml, which is given neither the revision nor the
            // transaction flag.
            if (Request.ContentType.StartsWith("text/xml"))
            {
                jdocrev = dpa.PutPartXml(Request.InputStream);


            }
            else
            if (dpa.GetPartType() == PartType.Xml)
                throw new HttpException(409, "Content type should be text/xml");
            else
            {
                // A ContentLength of 0 skips the size check. Example: with a maximum of 10485760
                // bytes, a 20971520-byte body is rejected with 460.
                if (Request.ContentLength != 0 && Request.ContentLength > (LicenseBase.SWSettings.GetMaxUploadSize()))
                    throw new HttpException(460, "File too large");

                jdocrev = dpa.PutPart(revision, Request.InputStream, trans);
            }

            // The Revision response header is set only when the resulting revision lists exactly
            // one part.
            if (jdocrev.Parts.Count == 1)
            {
                var rev = jdocrev.Parts[0].Revison;
                Response.Headers.Add("Revision", rev.ToString());
            }

            return ReturnResult(jdocrev, "text/xml");
        }

        protected async System.Threading.Tasks.Task<ActionResult> GetPartAsync(DocumentPartAction dpa)
        {

            // A deleted part returns an empty body with no Revision header.
            if (dpa.GetState() == WorkServer.Db.Model.DocumentPart.StateType.deleted)
                return new EmptyResult();

            Response.AddHeader("Revision", dpa.GetRevision().ToString());

            var contenttype = "application/octetstream";
            // XML parts are served as text/xml with no Content-Disposition. Binary parts get a
            // type and disposition from their file extension.
            if (dpa.GetPartType() == PartType.Xml)
                contenttype = "text/xml";
            else
            {
                var extension = System.IO.Path.GetExtension(dpa.GetName());
                var disposition = "attachment";
                // The extension match is case-sensitive, so "photo.PNG" keeps the octet-stream
                // type and the attachment disposition. Only png, gif and jpeg images are shown
                // inline.
                switch (extension)
                {
                    case ".png":
                        contenttype = "image/png";
                        disposition = "inline";
                        break;
                    case ".gif":
                        contenttype = "image/gif";
                        disposition = "inline";
                        break;
                    case ".jpg":
                    case ".jpeg":
                        contenttype = "image/jpeg";
                        disposition = "inline";
                        break;
                    case ".rtf":
                        contenttype = "application/rtf";
                        break;
                }

                // Example: a part named "notes.rtf" gives the header: attachment;
                // filename="notes.rtf".
                var header = String.Format("{0}; filename=\"{1}\"", disposition, dpa.GetName());
                Response.Headers.Add("Content-Disposition", header);
            }


            Response.ContentType = contenttype;


            // The part is streamed straight into the response. EmptyResult keeps MVC from writing
            // anything further.
            await dpa.CopyToStreamAsync(Response.OutputStream);

            return new EmptyResult();
        }

        protected void DocumentPartPost(Guid partid)
        {
            if (Request.ContentType.StartsWith("multipart/form-data"))
            {
                throw new NotImplementedException();

            }
        }

        /// <summary>
        /// Long-poll for document changes. The Revision header is required and gives 412 when
        /// missing, while ClientId is optional. The connection id is the user's id as a string, so
        /// every client of one user shares the same connection id.
        /// </summary>
        public async System.Threading.Tasks.Task<ActionResult> DocumentNotify(Guid docid)
        {
            if (!Authorize())
                return new EmptyResult();

            ConnectServerHub();
            
            var clientid = "";


            if (!Request.Headers.AllKeys.Contains("Revision"))
                throw new HttpException(412, "Revision not specified");
            var revision = Int32.Parse(Request.Headers["Revision"]);

            if (Request.Headers.AllKeys.Contains("ClientId"))
                clientid = Request.Headers["ClientId"];

            var me = LicenseBase.Db.Action.UserLogin.CurrentUser;
            var connectionid = me.Id.ToString();




            Response.ContentType = "text/xml";

            JSONNotify notify = null;
            
            var maxrequesttime = DateTime.UtcNow.AddMinutes(5);
            // Every path through the body either breaks, throws, or reaches the break at the end,
            // so the loop runs at most once. The five-minute bound only controls whether it is
            // entered at all.
            while (maxrequesttime > DateTime.UtcNow)
            {
                try
                {
                    // DoNotify runs as a separate task inside a DbResetScope. It is given the user
                    // captured here, which it sets as current through UserLogin.Scope.
                    var apptask = new System.Threading.Tasks.Task<JSONNotify>(() =>
                        {
                            using (new WorkServer.Db.DbResetScope())
                            {
                                return DoNotify(docid, me, clientid, revision, connectionid);
                            }
                        });
                    apptask.Start();
                    var rr = await apptask;
                    notify =  rr;
                    

                }
                catch (DocumentAction.AlreaddyConnectWithOtherClient)
                {
                    throw new HttpException(409, "Unable to login to the document");
                }
                catch (DocumentAction.TimeoutOpen)
                {
                    throw new HttpException(408, "Timeout");
                }
                catch (DocumentAction.ClientDisconnect)
                {
                    // A client disconnect is not an error. It ends with an empty 200 response.
                    notify = null;
                }
                catch (HttpException ex)
                {
                    // The error code is reinterpreted as unsigned so it can be compared with the
                    // two constants below. Either of them ends the wait quietly with an empty
                    // body.
                    uint hcode = unchecked((uint)ex.ErrorCode);

                    if (hcode == 2147943629u)
                        break;

                    if (hcode == 2147942487u)
                        break;

                    // Precondition (412) and access (403) failures are passed on unchanged. Any
                    // other HttpException first schedules a delayed inactivity check for the
                    // document, with delay argument 30000.
                    if (ex.GetHttpCode() == 412)
                        throw ex;

                    if (ex.GetHttpCode() == 403)
                        throw ex;

                    DocumentAction.DoDelayedInactiveCheck(docid, 30000);

                    throw ex;

                }
                catch (Exception ex)
                {
                    // Unexpected errors are raised to Elmah and also schedule the inactivity
                    // check. The client then gets an empty text/xml response.
                    Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                    DocumentAction.DoDelayedInactiveCheck(docid, 30000);

                    break;
                }
                break;
            }
            
            // Only a received notification is written, serialized as XML.
            if(notify != null)
            {
                var str = WorkServer.JSON.XmlWriter.CreateXmlFromObject(notify);
                Response.Write(str);
            }

            return new EmptyResult();

        }

        /// <summary>
        /// Opens the document's presence, connects this caller, then blocks in WaitAndGetChanges
        /// until there are changes after the given revision. A SecurityException becomes a 403
        /// HttpException, which DocumentNotify passes on. The three DocumentAction exceptions are
        /// rethrown so DocumentNotify can map them to 409, 408 or an empty reply.
        /// </summary>
        protected JSONNotify DoNotify(Guid docid, LicenseBase.Security.LicenseBaseUser authuser, string clientid, int revision, string connectionid)
        {
            try
            {

                using (new LicenseBase.Db.Action.UserLogin.Scope(authuser))
                {
                    var dpa = DocumentPresenceAction.Open(docid, false);

                    dpa.Connect(connectionid, authuser, clientid, LicenseBase.Db.Action.UserLogin.CurrentUser.AppId);

                    return dpa.WaitAndGetChanges(revision, connectionid, authuser.Id);
                }

            }
            catch (OnlineBase.Security.DBAccess.SecurityException ex)
            {
                throw new HttpException(403, ex.Message, ex);
            }
            catch (DocumentAction.TimeoutOpen ex)
            {
                throw ex;

            }
            catch (DocumentAction.ClientDisconnect ex)
            {
                throw ex;

            }
            catch (DocumentAction.AlreaddyConnectWithOtherClient ex)
            {
                throw ex;

            }
        }


        /// <summary>
        /// Accepts POST only and calls no Authorize. It is not reached through Index's switch. It
        /// wakes the users long-polling this document on this server.
        /// </summary>
        [HttpPost]
        public ActionResult DocumentChanged(Guid docid)
        {
            var dpa = new DocumentPresenceAction(docid);
            dpa.NotifyOtherLongpollingUsersOnThisServer();
            return new EmptyResult();
        }

        public ActionResult DocumentClose(Guid docid)
        {

            if (!Authorize())
                return new EmptyResult();

            // Looks up the open-document record by docid. Only a document whose record is in the
            // open state is closed. The reply text is the same either way.
            var od = StorageBase.Db.StorageContext.Current.Connection.Get<OpenDocument>(docid);

            if(od!=null && od.State == OpenDocument.OpenState.open)
            {

                var da = DocumentAction.OpenOrConnect(docid);

                if (da != null)
                    da.CloseDocument();
            }
            
            return Content("DocumentClose");
        }


        /// <summary>
        /// Removes only the current user's presence and then saves the document. Nothing happens
        /// when the document is not open or the user has no presence in it.
        /// </summary>
        public ActionResult DocumentRemovePresenseAndSave(Guid docid)
        {
            if (!Authorize())
                return new EmptyResult();

            var od = StorageBase.Db.StorageContext.Current.Connection.Get<OpenDocument>(docid);

            if (od != null && od.State == OpenDocument.OpenState.open)
            {

                var da = DocumentAction.OpenOrConnect(docid);
                if (da != null)
                {
                    var me = LicenseBase.Db.Action.UserLogin.CurrentUser;

                    var pres = Db.WorkServerContext.Current.GetDocumentUserPresenceForUserById(docid, me.Id);

                    if (pres != null)
                    {
                        var dpa = new DocumentPresenceAction(docid);
                        dpa.InternalRemovePresence(pres);
                        dpa.SaveDocument();
                    }

                }
            }

            return Content("DocumentRemovePresenseAndSave");
        }

        public ActionResult DocumentUsers(Guid docid)
        {

            if (!Authorize())
                return new EmptyResult();


            // Users with access to the document, excluding the owner. Entries without a UserId are
            // skipped below, and the access level is sent as its integer value.
            var users = new FileSharingAction(docid).GetUsersWithAccessNoOwner();

            var jusers = new JSONDocumentUsers();

            foreach (var ju in users)
            {
                JSONUserAccess jua;
                if (ju.UserId != null)
                {
                    jua = new JSONUserAccess() { Id = (Guid)ju.UserId, EMail = ju.Email, DisplayName = ju.Name, Access = (int)ju.Access };
                    jusers.Users.Add(jua);
                }
            }

            return ReturnResult(jusers, "text/xml");

        }

        /// <summary>
        /// Lists every user of the current user's customer.
        /// </summary>
        public ActionResult UserList()
        {
            if (!Authorize())
                return new EmptyResult();

            var users = new WorkServer.JSON.JSONCustomerUsers();

            var cusers = new LicenseBase.Db.Action.CustomerAction(LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser.Customer_Id).GetUsersJSON();
            foreach(var cuser in cusers)
            {
                var user = new WorkServer.JSON.JSONUser() { Id= cuser.UserId, EMail = cuser.Email, DisplayName=cuser.Name };
                users.Users.Add(user);
            }

            return ReturnResult(users, "text/xml");
        }



        /// <summary>
        /// On a RevisionGapException the handler waits one second and posts the changes once more.
        /// A second gap becomes 412, with the exception text as the status description.
        /// </summary>
        public ActionResult DocumentXMLChanges(Guid docid)
        {
            if (!Authorize())
                return new EmptyResult();

            try
            {

                ConnectServerHub();

                var doc = DocumentAction.OpenOrConnect(docid);

                var xmldoc = doc.PostXMLChanges(Request.InputStream);

                ServerStat.Instance.AddCount("DocChange", 1);
                return ReturnResult(xmldoc, "text/xml");
            }
            catch (RevisionGapException)
            {
                System.Threading.Thread.Sleep(1000);
                try
                {
                    var xmldoc = DocumentAction.OpenOrConnect(docid).PostXMLChanges(Request.InputStream);
                    return ReturnResult(xmldoc, "text/xml");
                }
                catch (RevisionGapException ex1)
                {
                    throw new HttpException(412, ex1.Text);
                }
            }


        }

        /// <summary>
        /// Discards the document's pending changes and returns the document in its state after the
        /// rollback.
        /// </summary>
        public ActionResult DocumentRemovePendingParts(Guid docid)
        {
            if (!Authorize())
                return new EmptyResult();

            var action = DocumentAction.OpenOrConnect(docid);
            action.RollbackPendingChanges();

            return ReturnResult(action.GetJsonDocument(), "text/xml");
        }

        /// <summary>
        /// Needs no authorization. The reply is a fixed first line, and a BLOCKINGMESSAGE or
        /// MESSAGE line may be appended after a carriage return. Versions 4.0 and 5.0 of the named
        /// client are blocked. Version 6.0 with a build below LATESTMWBUILD, for example 3500, gets
        /// the update message.
        /// </summary>
        public ActionResult GetVersion()
        {
            var ret = "PelviLin SWW 2.0\r";

            string clientapp;
            string version;
            int build;
            ParseAgentString(Request.UserAgent, out clientapp , out version, out build);

            if (clientapp == "MindView" && ( version == "4.0" || version == "5.0" ) )	//  MV 4,5
            {
                ret += "BLOCKINGMESSAGE: This feature is only supported from MindView 6 and above - Please upgrade your version of MindView.";
            }else
            if (clientapp == "MindView" && version == "6.0" && build < LATESTMWBUILD) //  V6
            {
                ret += "MESSAGE: A new service pack is available for MindView 6 - Please update your version of MindView to this service pack.";
            }


            return Content(ret);

        }

        /// <summary>
        /// Takes the first space-separated token, splits it at '/' into name and version, uses the
        /// third dot component as build, and keeps the first two as version. Example: "X/6.0.3571
        /// extra" gives "X", "6.0" and 3571. Any failure leaves the values reached so far: "X/6.0"
        /// gives "X", "6.0" and build -1, and a null agent leaves everything empty with build -1.
        /// </summary>
        void ParseAgentString(string useragent, out string clientapp, out string version, out int build)
        {
            clientapp = version = "";
            build = -1;
            try
            {
                var split = useragent.Split(' ');
                clientapp = split[0];
                split = clientapp.Split('/');
                version = split[1];
                clientapp = split[0];
                split = version.Split('.');
                build = int.Parse(split[2]);
                version = split[0] + "." + split[1];
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the signed-in user's id, name and e-mail as XML.
        /// </summary>
        public ActionResult UserMe()
        {
            if (!Authorize())
                return new EmptyResult();

            var me = LicenseBase.Db.Action.UserLogin.CurrentUser;

            var jusr = new WorkServer.JSON.JSONUser() { Id = me.Id, DisplayName = me.Name, EMail = me.Email };

            return ReturnResult(jusr, "text/xml");

        }

        /// <summary>
        /// Renames the file and returns an empty result.
        /// </summary>
        private ActionResult DocumentRename(Guid id, string name)
        {
            if (!Authorize())
                return new EmptyResult();

            new FileAction(id).Rename(name);

            return new EmptyResult();
        }

        /// <summary>
        /// Renames the folder and returns an empty result.
        /// </summary>
        private ActionResult FolderRename(string name, Guid id)
        {
            if (!Authorize())
                return new EmptyResult();

            new FolderAction(id).Rename(name);

            return new EmptyResult();
        }

        /// <summary>
        /// The reply is the new folder's id as plain text. Any exception, or a null folder, leaves
        /// "0", which is the only failure signal the client gets.
        /// </summary>
        private ActionResult FolderNew(string name, Guid? parentid)
        {
            if (!Authorize())
                return new EmptyResult();

            var result = "0";
            // The user's own id stands for the personal root, so it becomes null.
            if (parentid == LicenseBase.Db.Action.UserLogin.CurrentUser.Id)
                parentid = null;

            try
            {
                var folder = StorageBase.Db.Action.FolderAction.CreateNewFolder(name, parentid, false);
                if (folder != null)
                    result = folder.Id.ToString();

            }
            catch
            {
            }

            return Content(result, "text/plain");
        }

        private ActionResult FolderDelete(Guid id)
        {
            if (!Authorize())
                return new EmptyResult();

            new FolderAction(id).Delete();
            return new EmptyResult();
        }

        /// <summary>
        /// A file that is still open cannot be deleted, and the error from FileAction is reported
        /// as 403.
        /// </summary>
        private ActionResult DocumentDelete(Guid id)
        {
            try
            {
                if (!Authorize())
                    return new EmptyResult();

                new FileAction(id).Delete(false);
            }
            catch (FileAction.FileOpenException)
            {
                throw new HttpException(403, "Document cannot be deleted. File is open.");
            }
            return new EmptyResult();
        }



        /// <summary>
        /// Resolves the file by folder and name, then deletes it through DocumentDelete, which
        /// checks authorization again.
        /// </summary>
        private ActionResult FileDeleteByName(string name, Guid? folderid)
        {
            if (!Authorize())
                return new EmptyResult();

            var fa = new FileAction(folderid, name);
            return DocumentDelete(fa.ItemId);
        }

        /// <summary>
        /// Redirects the client to the file API's get route, with the file id in the query string.
        /// </summary>
        private ActionResult OpenFile(Guid guid)
        {
            if (!Authorize())
                return new EmptyResult();

            return Redirect( Url.Content("~/api/file/get?id=" + guid.ToString())    );

        }

    }
}
