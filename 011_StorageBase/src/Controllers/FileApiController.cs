/*
 * Exposes HTTP endpoints for the user's stored map files: streaming their content out, taking
 * uploads and URL imports in, publishing, sharing, renaming, copying, deleting, and reporting
 * quota. Most actions wrap a FileAction, FileIOAction or FileSharingAction built from a file id
 * and turn exceptions into HTTP errors, often with an "errorcode" response header a browser client
 * can read. Incoming content follows one route: create a file record inside a
 * StorageTransactionScope, write raw bytes or convert .mvdx content into parts, complete the
 * scope, then reload the JSONFile. The publish endpoints add a step: they publish from that
 * temporary record and then delete it.
 */
using LicenseBase;
using LicenseBase.Db.Action;
using OnlineBase;
using OnlineBase.JSON;
using OnlineBase.Model;
using StorageBase.Core;
using StorageBase.Db;
using StorageBase.Db.Action;
using StorageBase.JSON;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using StorageBase.Db.Model;
using System.Data.SqlClient;
using static OnlineBase.Security.DBAccess;
using Pelvilin.AltaLin;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Threading;

namespace StorageBase.Controllers
{
    /// <summary>
    /// Web API controller whose actions act on behalf of LicenseBase's UserLogin.CurrentUser; quota
    /// checks, file creation and listings all read that user.
    /// </summary>
    public class FileApiController : StorageBaseApiController
    {
        /// <summary>
        /// Get part of MindMap file.
        /// The return HttpContent is set with MimeType for the given MindMap File Name
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Part"></param>
        /// <returns></returns>
        public HttpResponseMessage GetPart(Guid Id, string Part)
        {
            Guid partid;
            // The lookup runs before the response exists, so a failure can still become a plain
            // status code: ViewNotAllowed gives 401 and any other exception 404.
            try
            {
                FileAction f = new FileAction(Id);
                partid = f.GetPartIdByName(Part);
            }
            catch (OnlineBase.Security.DBAccess.ViewNotAllowed ex)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized);
            }
            catch (Exception ex)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            }
            PartAction part = new PartAction(partid);
            var result = new HttpResponseMessage(HttpStatusCode.OK);

            // The PushStreamContent callback runs after this method returns, when the host writes
            // the body, so only the PartAction built here is used inside it.
            result.Content = new PushStreamContent((outputStream, content, context) =>
            {
                try
                {
                    using (Stream sr = part.GetReadStream())
                    {
                        sr.CopyTo(outputStream);
                    }
                }
                finally
                {
                    // Closing the output stream is what signals PushStreamContent that the body is
                    // finished; it runs in finally so the response also ends when reading the part
                    // fails.
                    outputStream.Close();
                }
            });
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(Mimetype.Get(Part));
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = Part
            };
            return result;
        }

        /// <summary>
        /// Save MindView parts to server
        /// </summary>
        /// <param name="Id"></param>
        public IHttpActionResult Save(Guid Id)
        {
            var action = new FileIOAction(Id);
            action.Save();
            return Ok();
        }
        /// <summary>
        /// Get the combined content of MindMap file content
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="attachment">If attachment equals true, the file will be opened as a download, i.e. with the save/open dialog. elst the file will be placed in the browser download tray and opened by show progress</param>
        /// <param name="savemode">Formatting of the content written to the output</param>
        /// <returns></returns>
        public HttpResponseMessage Get(Guid Id, bool Attachment = true, FileIOAction.MindViewSaveMode savemode = FileIOAction.MindViewSaveMode.SaveMode_Beautified)
        {
            // Create action
            var action = new FileIOAction(Id);

            // Create response
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            // Content is produced while the response is being sent, so errors here can no longer
            // change the status code; every exception type is sent to the same error page through
            // RedirectEx.
            result.Content = new PushStreamContent((outputStream, content, context) =>
            {
                try
                {
                    action.CopyToStream(outputStream, savemode);
                }
                catch (StorageBase.Db.Action.FileAction.FileOpenException ex)
                {
                    RedirectEx(Url.Content("~/Error/index/File_is_open"));
                }
                catch (StorageBase.Db.AlreadyLockedkExeption ex)
                {
                    RedirectEx(Url.Content("~/Error/index/File_is_open"));
                }
                catch (Exception ex)
                {

                    RedirectEx(Url.Content("~/Error/index/File_is_open"));
                }
                finally
                {
                    outputStream.Close();
                }
            });
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(Mimetype.Get(action.Name));

            if (Attachment == true)
            {
                // Sends the name twice: a quoted plain filename and an RFC 5987 filename* form.
                // For the name "Plan ä.mvdx" the second becomes
                // filename*=UTF-8''Plan%20%C3%A4.mvdx, so non-ASCII names keep their spelling.
                var contentDisposition = "attachment; filename=\"" + action.Name + "\"; filename*=UTF-8''" + Uri.EscapeDataString(action.Name);
                result.Content.Headers.Add("Content-Disposition", contentDisposition);
            }
            return result;
        }
        [HttpPost]
        public async Task<IHttpActionResult> Publish(OnlineBase.Model.PublishMapModel model)
        {
            try
            {

                FileAction fa = new FileAction(model.FileId);
                JSONPublicMap result = await fa.PublishMap(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Every failure is logged through Elmah before it is mapped to a response.
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                // Access-Control-Expose-Headers lets cross-origin script read the errorcode header
                // added next; without it the browser hides that header.
                HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                // HttpExceptionEx is reported as an illegal file name ("illegalchar"); anything
                // else becomes "unknown".
                if (ex is HttpExceptionEx)
                {
                    HttpContext.Current.Response.AppendHeader("errorcode", "illegalchar");
                    return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Filename_must_not_contain_illegal_characters);
                }
                HttpContext.Current.Response.AppendHeader("errorcode", "unknown");
                return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Unknown_error_occurred);
            }
        }
        [HttpPost, OverrideAuthorization]
        public async Task<string> PublishMaps(string email, string password, string name, string language, [FromUri] MapCategory[] categories)
        {
            if (name == null)
                name = "";
            // A failed sign-in throws HttpException with status 402.
            if (!Pelvilin.AltaLin.Auth.SignIn(email, password, false))
                throw new HttpException(402, "Access denied");

            PublishMapModel model = new PublishMapModel();
            model.Pub_Map_File_Name = name;
            model.Language = language;
            model.Categories = new List<MapCategory>(categories);

            var temppath = Path.GetTempPath();
            var stream = await Request.Content.ReadAsStreamAsync();
            var user = LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser;
            bool inuserfolder = false;
            // Bodies of more than 10 bytes are checked for the "MWBLOWFISH" marker, which makes
            // the upload throw PasswordprotectedFile. The 20-char buffer receives 10 chars, and
            // the unused slots stay '\0', so StartsWith compares only the real prefix.
            if (stream.Length > 10)
            {
                StreamReader sr = new StreamReader(stream);
                char[] buffer = new char[20];
                sr.ReadBlock(buffer, 0, 10);
                var firstchars = new String(buffer);
                if (firstchars.StartsWith("MWBLOWFISH"))
                    throw new FileAction.PasswordprotectedFile();
                // StreamReader buffers ahead of the 10 chars it returns, so the underlying stream
                // must be rewound before the converter reads it from the start.
                stream.Seek(0, SeekOrigin.Begin);
            }
            JSONFile tempfile;
            // The record is created with inuserfolder false and its parts are written inside one
            // transaction scope; if conversion throws, Complete is skipped and the scope is
            // disposed without it.
            using (var ta = new StorageTransactionScope())
            {
                tempfile = FileAction.CreateNewFile(model.Pub_Map_File_Name, null, inuserfolder, user);


                var fioa = new FileIOAction(tempfile.Id);
                fioa.CreatePartsMvdxStream(stream, ConvertToFlatXml.MindViewConvertMode.convertversion6AndNewer);
                stream.Close();
                ta.Complete();
            }

            // The record is reloaded after the scope has completed, so the published model refers
            // to committed data.
            tempfile = new FileAction(tempfile.Id).GetJsonFile(false);
            model.FileId = tempfile.Id;
            var result = await new FileAction(model.FileId).PublishMap(model);
            var mapurl = result.MapUrl;
            // The temporary record is removed once the URL has been read; if PublishMap throws,
            // this line is not reached.
            new FileAction(model.FileId).Delete(false);
            return mapurl;
        }

        [HttpPost, OverrideAuthorization]
        public async Task<string> UpdatePreview(string email, string password, string name, string language)
        {
            if (name == null)
                name = "";
            if (!Pelvilin.AltaLin.Auth.SignIn(email, password, false))
                throw new HttpException(402, "Access denied");

            PublishMapModel model = new PublishMapModel();
            model.Pub_Map_File_Name = name;
            model.Language = language;
            model.Categories = new List<MapCategory>();

            var temppath = Path.GetTempPath();
            var stream = await Request.Content.ReadAsStreamAsync();
            var user = LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser;
            bool inuserfolder = false;
            if (stream.Length > 10)
            {
                StreamReader sr = new StreamReader(stream);
                char[] buffer = new char[20];
                sr.ReadBlock(buffer, 0, 10);
                var firstchars = new String(buffer);
                if (firstchars.StartsWith("MWBLOWFISH"))
                    throw new FileAction.PasswordprotectedFile();
                stream.Seek(0, SeekOrigin.Begin);
            }
            JSONFile tempfile;
            using (var ta = new StorageTransactionScope())
            {
                tempfile = FileAction.CreateNewFile(model.Pub_Map_File_Name, null, inuserfolder, user);


                var fioa = new FileIOAction(tempfile.Id);
                fioa.CreatePartsMvdxStream(stream, ConvertToFlatXml.MindViewConvertMode.convertversion6AndNewer);
                stream.Close();
                ta.Complete();
            }
            tempfile = new FileAction(tempfile.Id).GetJsonFile(false);
            model.FileId = tempfile.Id;
            // Null is passed as UpdatePreview's second argument; PublishMap further down passes
            // the caller's Id in the matching position.
            var result = await new FileAction(model.FileId).UpdatePreview(model, null);
            var mapurl = result.MapUrl;
            new FileAction(model.FileId).Delete(false);
            return mapurl;
        }

        [HttpPost]
        public async Task<string> PublishMap(int category, string name, Guid Id, string language, [FromUri] string[] tags,
            string description = null,
            string publishlanguage = "")
        {
            // Null description and name are replaced with empty strings before they reach the
            // model; a null tags array would make the List constructor throw.
            if (description == null)
                description = "";
            if (name == null)
                name = "";
            PublishMapModel model = new PublishMapModel();
            model.Pub_Map_File_Name = name;
            model.Language = language;
            model.Tags = new List<string>(tags);
            model.PublishLanguage = publishlanguage;
            model.Description = description;
            
            var temppath = Path.GetTempPath();
            var stream = await Request.Content.ReadAsStreamAsync();
            var user = LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser;
            bool inuserfolder = false;
            if (stream.Length > 10)
            {
                StreamReader sr = new StreamReader(stream);
                char[] buffer = new char[20];
                sr.ReadBlock(buffer, 0, 10);
                var firstchars = new String(buffer);
                if (firstchars.StartsWith("MWBLOWFISH"))
                    throw new FileAction.PasswordprotectedFile();
                stream.Seek(0, SeekOrigin.Begin);
            }
            JSONFile tempfile;
            using (var ta = new StorageTransactionScope())
            {
                tempfile = FileAction.CreateNewFile(model.Pub_Map_File_Name, null, inuserfolder, user);


                var fioa = new FileIOAction(tempfile.Id);
                // Uses ConvertToFlatXml's onlyallowversion6AndNewer mode, where the other upload
                // paths pass convertversion6AndNewer.
                fioa.CreatePartsMvdxStream(stream, ConvertToFlatXml.MindViewConvertMode.onlyallowversion6AndNewer);
                stream.Close();
                ta.Complete();
            }

            tempfile = new FileAction(tempfile.Id).GetJsonFile(false);
            model.FileId = tempfile.Id;
            // Id is passed as PublishMap's second argument.
            var result = await new FileAction(model.FileId).PublishMap(model, Id);
            var mapurl = result.MapUrl;
            new FileAction(model.FileId).Delete(false);
            return mapurl;
        }

        /// <summary>
        /// Helpermethod for redirecting the user with a ErrorMessage, since Redirect will cause exception. Note, File will be saved if opened read-only or with Edit tokens.
        /// </summary>
        /// <param name="url">localurl to redirect</param>
        private void RedirectEx(string url)
        {
            try
            {
                HttpContext.Current.Response.Clear();
                HttpContext.Current.Response.ClearHeaders();
                HttpContext.Current.Response.StatusCode = 302;
                HttpContext.Current.Response.AddHeader("Location", url);
                // Response.End stops the request by throwing ThreadAbortException, so control
                // always reaches the catch block.
                HttpContext.Current.Response.End();
            }
            catch // always throws ThreadAbortException
            {
                // Aborting the request drops the connection when the redirect cannot be delivered
                // normally.
                HttpContext.Current.Request.Abort();
            }
        }

        /// <summary>
        /// Returns whether fileSize more bytes still fit in the current user's quota, given in
        /// megabytes. With Storage 100, the quota is 104,857,600 bytes; with 100,000,000 used and a
        /// 5,000,000-byte file, the total of 105,000,000 exceeds it and the result is false.
        /// </summary>
        protected bool SpaceForFile(long fileSize)
        {
            //Complie user storage
            long imageStorage = LicenseBase.Db.Action.UserLogin.CurrentUser.Storage * 1024 * 1024;
            long usedStorage = FileAction.UsedStorage(LicenseBase.Db.Action.UserLogin.CurrentUser.Id);

            long usedStorageMegaByte = (imageStorage - usedStorage) / 1024 / 1024;

            if (imageStorage >= fileSize + usedStorage)
            {
                return true;
            }

            //false
            return false;
        }

        /// <summary>
        /// True when the user's visible map count has reached or passed MaxFileCount. With a
        /// maximum of 10 and 10 visible maps it is already true, so creating one more is refused.
        /// </summary>
        protected bool FileCountReached()
        {
            int maxFiles = LicenseBase.Db.Action.UserLogin.CurrentUser.MaxFileCount;
            int nMindmaps = FileAction.VisibleMindmapCount(LicenseBase.Db.Action.UserLogin.CurrentUser.Id);
            if (maxFiles <= nMindmaps)
            {
                return true;
            }
            return false;
        }

        [HttpGet]
        public IHttpActionResult GetParentId(Guid fileid)
        {
            try
            {
                var fa = new FileAction(fileid);
                fa.CheckSecurity(AccessType.Read);
                var parentid = fa.GetJsonFile(false).ParentId;
                return Ok(parentid);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        public IHttpActionResult GetFilesMetadata(List<Guid> fileids)
        {
            //Get meta-data for the other id's - no security check
            var files = FileAction.GetList(fileids);
            return Ok(files);
        }
        [HttpPost]
        public IHttpActionResult GetUsersWithAccess(Guid Id)
        {
            try
            {
                var accessdata = new FileSharingAction(Id).GetUsersWithAccessNoOwner();
                return Ok(accessdata);
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Unknown_error_occurred);
            }
        }
        /// <summary>
        /// Returns a two-element array: index 0 is the quota in bytes (Storage MB × 1024 × 1024)
        /// and index 1 is the bytes used, the same figures SpaceForFile compares.
        /// </summary>
        public IHttpActionResult GetSpace()
        {
            try
            {
                long[] spaces = new long[2];
                spaces[0] = LicenseBase.Db.Action.UserLogin.CurrentUser.Storage * 1024 * 1024;
                spaces[1] = FileAction.UsedStorage(LicenseBase.Db.Action.UserLogin.CurrentUser.Id);
                return Ok(spaces);
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Unknown_error_occurred);
            }
        }
        [HttpPost]
        public IHttpActionResult SetSharing(Guid Id, List<JSONAccessDescriptor> accesses, bool mvo = false, string language = null)
        {
            try
            {
                // With no language given, the current user's stored language is used.
                if(language == null)
                {
                    language = LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser.Language;
                }
                var fa = new FileSharingAction(Id);
                fa.SetSharing(accesses, mvo, language);
                var accessdata = fa.GetUsersWithAccessNoOwner();
                return Ok(accessdata);
            }

            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Unknown_error_occurred);
            }
        }
        [HttpPost]

        public IHttpActionResult RemoveSharing(Guid SharingUserId)
        {
            FileSharingAction.RemoveSharingFromUser(SharingUserId);
            FolderSharingAction.UpdateSharedFlagOnUserItems(SharingUserId);
            return Ok();
        }
        [HttpPost]
        public IHttpActionResult GetColaborators(Guid Id)
        {
            var colaborators = new FileSharingAction(Id).GetUserAccess();
            return Ok(colaborators);
        }
        [HttpPost]
        public IHttpActionResult RestoreFiles()
        {
            bool issite = ALTALIXBase.ALTALIXSettings.GetPublicUrl().ToLower().Contains("http://storage-test.example");
            bool onelocalhost = ALTALIXBase.ALTALIXSettings.GetPublicUrl().ToLower().Contains("localhost");
            if ( issite || onelocalhost)
            {
                FileAction.RestoreAllRecycleBin(LicenseBase.Db.Action.UserLogin.CurrentUser.Id);
                return Ok();
            }
            else
                return BadRequest("NotTest");
        }
        [HttpPost]
        public IHttpActionResult HideFile(Guid fileid)
        {
            bool issite = ALTALIXBase.ALTALIXSettings.GetPublicUrl().ToLower().Contains("http://storage-test.example");
            bool onelocalhost = ALTALIXBase.ALTALIXSettings.GetPublicUrl().ToLower().Contains("localhost");
            if ( issite || onelocalhost)
            {
                new FileAction(fileid).MoveToRecycleBin();
                return Ok();
            }
            else
                return BadRequest("NotTest");
        }

        [HttpPost, AllowAnonymous]
        public IHttpActionResult SetSharingMW(Guid Id, string email, string password, List<JSONAccessDescriptor> accesses)
        {
            bool loginok = false;
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                loginok = (LicenseBase.Db.Action.UserLogin.CurrentUser != null);
            }
            else
            {
                loginok = Pelvilin.AltaLin.Auth.SignIn(email, password, false);
            }
            if(!loginok)
            {
                throw new HttpException(402, OnlineBase.Resources.Language.ErrorMessages.Access_Denied);
            }
            try
            {
                var fa = new FileSharingAction(Id);
                // Sharing is set with mvo false and an empty language.
                fa.SetSharing(accesses, false, "");
                var accessdata = fa.GetUsersWithAccessNoOwner();
                return Ok(accessdata);
            }

            catch (Exception ex)
            {
                // HttpException and UpdateNotAllowed are reported with errorcode
                // "fileinsharedfolder" and are not logged; any other exception is logged through
                // Elmah.
                if (ex is HttpException || ex is UpdateNotAllowed)
                {
                    HttpContext.Current.Response.AppendHeader("errorcode", "fileinsharedfolder");
                    return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Unknown_error_occurred);
                }
                else
                {
                    Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                    return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Unknown_error_occurred);
                }
            }
        }

        [HttpPost]
        public IHttpActionResult SetSharingMWNew(Guid Id, List<JSONAccessDescriptor> accesses)
        {
            try
            {
                var fa = new FileSharingAction(Id);
                fa.SetSharing(accesses, false, "");
                var accessdata = fa.GetUsersWithAccessNoOwner();
                return Ok(accessdata);
            }

            catch (Exception ex)
            {
                if (ex is HttpException || ex is UpdateNotAllowed)
                {
                    HttpContext.Current.Response.AppendHeader("errorcode", "fileinsharedfolder");
                    return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Unknown_error_occurred);
                }
                else
                {
                    Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                    return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Unknown_error_occurred);
                }
            }
        }


        [HttpPost]
        public IHttpActionResult DeletePublicMaps(List<int> map_ids)
        {
            FileAction.DeletePublicMaps(map_ids);
            return Ok();
        }
        /// <summary>
        /// Update the properties of an existing file
        /// The api can now only be used for renaming files
        /// </summary>
        /// <param name="file">The file to be updated</param>
        /// <returns> Many!! error codes including 500 for internalservererror</returns>
        [HttpPost]
        [ResponseType(typeof(JSONFile))]
        public IHttpActionResult Update(JSONFile file)
        {
            // Only file.Name is applied; the other posted fields are not written. file.ParentId is
            // read only to look up a duplicate name.
            FileAction fileaction = new FileAction(file.Id);

            try
            {
                fileaction.Rename(file.Name);
                JSONFile jsonfile = fileaction.GetJsonFile(false);
                return Ok(jsonfile);
            }
            catch (Exception ex)
            {
                HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                // A SqlException counts as a duplicate only if ExceptionFileAlreadyExist confirms
                // a file with that name in that parent. Any other SqlException, and every
                // exception that is neither kind, ends at the plain BadRequest below.
                if (ex is SqlException)
                {
                    if (FileAction.ExceptionFileAlreadyExist(file.Name, file.ParentId))
                    {
                        HttpContext.Current.Response.AppendHeader("errorcode", "duplicatename");
                        return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Duplicate_filename);
                    }
                }
                else if (ex is HttpExceptionEx)
                {
                    HttpContext.Current.Response.AppendHeader("errorcode", "illegalchar");
                    return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Filename_must_not_contain_illegal_characters);
                }
            }
            return BadRequest();
        }

        /// <summary>
        /// Delete a MindMap file
        /// </summary>
        /// <param name="id">Guid of the file to be deleted</param>
        /// <returns></returns>
        [HttpDelete]
        [ResponseType(typeof(Boolean))]
        public IHttpActionResult Delete(Guid id)
        {
            try
            {
                FileAction face = new FileAction(id);
                face.Delete(false);
            }
            catch (Exception ex)
            {
                // The type is compared exactly, so only FileOpenException itself is reported as
                // "file is open"; any other type, derived ones included, gives the unknown-error
                // message.
                var type = ex.GetType();
                if (type == typeof(FileAction.FileOpenException))
                {
                    return BadRequest(OnlineBase.Resources.Language.ErrorMessages.File_is_open);
                }
                else
                {
                    return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Unknown_error_occurred);
                }
            }
            return Ok(true);
        }

        /// <summary>
        /// Generate a copy of file and place it in the parentid folder.
        /// </summary>
        /// <param name="fileid"></param>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult CopyFile(Guid fileid, Guid? targetfolder = null)
        {
            // The limit check reuses the "not enough space" message but sets errorcode
            // "filecountreached" so the client can tell the cases apart.
            if (FileCountReached())
            {
                HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                HttpContext.Current.Response.AppendHeader("errorcode", "filecountreached");
                return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Not_enough_space);
            }
            try
            {
                var fa = new FileAction(fileid);
                JSONFile file = fa.CopyFile(targetfolder);
                return Ok(file);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
        /// <summary>
        /// Download a url and store it as a new file in the given folderid.
        /// New file will be called filename. if filename isnot supllied, the name of the url-file is used
        /// </summary>
        /// <param name="fileurl"></param>
        /// <param name="folderId"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult PutFromUrl(string fileurl, Guid? folderId = null, string filename = null)
        {
            if (FileCountReached())
            {
                HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                HttpContext.Current.Response.AppendHeader("errorcode", "filecountreached");
                return BadRequest(OnlineBase.Resources.Language.ErrorMessages.Not_enough_space);
            }

            var uri = new Uri(fileurl);
            // Other schemes, such as file or ftp, are refused with 400 before any request is made.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return BadRequest();
            }
            // LocalPath excludes the query string. For ".../maps/plan.mvdx?x=1" the name is
            // "plan.mvdx" and ext ".mvdx"; a supplied filename "Draft" becomes "Draft.mvdx".
            var filepath = uri.LocalPath;
            var fn = System.IO.Path.GetFileName(filepath);
            var inuserfolder = true;
            var ext = System.IO.Path.GetExtension(fn);
            // Any extension containing ".mvdx", in any letter case, is converted into parts and
            // kept out of the user folder; other files are stored as raw bytes.
            if (ext.ToLower().Contains(".mvdx"))
                inuserfolder = false;
            if (filename == null)
            {
                filename = fn;
            }
            else
            {
                if (!System.IO.Path.HasExtension(filename))
                    filename = filename + ext;
            }
            JSONFile tempfile;
            // Null here means the URL, or some redirect from it, resolved to a non-public address
            // or needed more hops than allowed; the caller answers 400.
            var response = GetPublicResponse(uri);
            if (response == null)
            {
                return BadRequest();
            }
            using (response)
            {

                using (Stream stream = response.GetResponseStream())
                {
                    var user = LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser;
                    using (var ta = new StorageTransactionScope())
                    {
                        tempfile = FileAction.CreateNewFile(filename, folderId, inuserfolder, user);


                        var fioa = new FileIOAction(tempfile.Id);
                        // Non-.mvdx content is copied byte for byte into the write stream; .mvdx
                        // content goes through the converter. Both happen inside the same
                        // transaction scope as the record creation.
                        if (inuserfolder)
                        {
                            using (var dest = fioa.GetWriteStream())
                            {
                                stream.CopyTo(dest);
                            }
                        }
                        else
                        {
                            fioa.CreatePartsMvdxStream(stream, ConvertToFlatXml.MindViewConvertMode.convertversion6AndNewer);
                        }
                        stream.Close();
                        ta.Complete();
                    }

                }
            }
            tempfile = new FileAction(tempfile.Id).GetJsonFile(false);
            return Ok(tempfile);
        }

        /// <summary>
        /// Upload a file. Mostly used for imports, Files will be converted and placed in the given 
        /// folderId.
        /// filename can be suplied (optionally) and overrule the filename from the uploaded file
        /// The api will return HttpStatusCode Conflict (409) if there is an file with the same name
        /// AlreadyExit, no file will be copied
        /// </summary>
        /// <param name="folderId">Target folder</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<HttpResponseMessage> Put(Guid? folderId, int size = -1, string filename = null)
        {
            // Only multipart bodies are read; anything else gets 415.
            if (!Request.Content.IsMimeMultipartContent())
                return CreateError(HttpStatusCode.UnsupportedMediaType, "Unsupported");
            // Content-Length is compared with the configured maximum before the body is read. A
            // missing length counts as 0 and skips the check; an oversized one throws
            // HttpException with status 460.
            var rqsize = Request.Content.Headers.ContentLength.HasValue ? Request.Content.Headers.ContentLength.Value : 0;
            if (rqsize > 0 && rqsize > LicenseBase.SWSettings.GetMaxUploadSize())
            {
                throw new HttpException(460, "File too large");
            }
            if (FileCountReached())
            {
                HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                HttpContext.Current.Response.AppendHeader("errorcode", "filecountreached");
                return CreateError(HttpStatusCode.Forbidden, OnlineBase.Resources.Language.ErrorMessages.Not_enough_space);
            }
            // The declared size allows an early quota refusal. The real length is checked again
            // after buffering, since the declared value may differ.
            if (size != -1)
            {
                if (!SpaceForFile(size))
                {
                    return CreateError(HttpStatusCode.Forbidden, OnlineBase.Resources.Language.ErrorMessages.Not_enough_space);
                }
            }
            var temppath = Path.GetTempPath();
            // The multipart provider writes each uploaded part to a file under the temp path. Only
            // FileData[0] is imported, so any further parts are ignored.
            using (var provider = new MultipartFormDataStreamProviderEx(temppath))
            {
                try
                {
                    await Request.Content.ReadAsMultipartAsync(provider);
                    var file = provider.FileData[0];
                    FileStream stream = System.IO.File.OpenRead(file.LocalFileName);
                    {
                        using (stream)
                        {
                            var user = LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser;
                            if (!SpaceForFile(stream.Length))
                            {
                                return CreateError(HttpStatusCode.Forbidden, OnlineBase.Resources.Language.ErrorMessages.Not_enough_space);
                            }
                            if (filename == null)
                            {
                                // Without an override, the name comes from the part's
                                // Content-Disposition with surrounding quotes trimmed; GetFileName
                                // then drops any directory portion a client sent.
                                filename = Path.GetFileName(file.Headers.ContentDisposition.FileName.Trim(new char[] { '\"' }));
                            }
                            var inuserfolder = true;
                            var ext = Path.GetExtension(filename);
                            if (ext.ToLower().Contains(".mvdx"))
                                inuserfolder = false;
                            JSONFile tempfile;
                            FileIOAction fioa;
                            using (var ta = new StorageTransactionScope())
                            {
                                tempfile = FileAction.CreateNewFile(filename, folderId, inuserfolder, user);


                                fioa = new FileIOAction(tempfile.Id);
                                if (inuserfolder)
                                {
                                    using (var dest = fioa.GetWriteStream())
                                    {
                                        stream.CopyTo(dest);
                                    }
                                }
                                else
                                {
                                    // Only the .mvdx path is checked for the password marker; raw
                                    // files are copied as they are.
                                    if (stream.Length > 10)
                                    {
                                        StreamReader sr = new StreamReader(stream);
                                        char[] buffer = new char[20];
                                        sr.ReadBlock(buffer, 0, 10);
                                        var firstchars = new String(buffer);
                                        if (firstchars.StartsWith("MWBLOWFISH"))
                                            throw new FileAction.PasswordprotectedFile();
                                        // Rewinding undoes the StreamReader's read-ahead so the
                                        // converter sees the whole file.
                                        stream.Seek(0, SeekOrigin.Begin);
                                    }
                                    fioa.CreatePartsMvdxStream(stream, ConvertToFlatXml.MindViewConvertMode.convertversion6AndNewer);
                                }
                                stream.Close();
                                ta.Complete();
                            }
                            tempfile = new FileAction(tempfile.Id).GetJsonFile(false);

                            return Request.CreateResponse(HttpStatusCode.OK, tempfile);
                        }
                    }
                }
                catch (FileAction.PasswordprotectedFile ex)
                {
                    HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                    HttpContext.Current.Response.AppendHeader("errorcode", "passwordprotected");
                    return Request.CreateErrorResponse(HttpStatusCode.InternalServerError, OnlineBase.Resources.Language.ErrorMessages.File_password_protected);
                }
                catch (ZipException ex)
                {
                    HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                    HttpContext.Current.Response.AppendHeader("errorcode", "filecorrupt");
                    return Request.CreateErrorResponse(HttpStatusCode.InternalServerError, OnlineBase.Resources.Language.ErrorMessages.File_is_corrupted);
                }
                catch (FileAction.MvdxFileNotMindView6 ex)
                {
                    return Request.CreateErrorResponse(HttpStatusCode.InternalServerError, OnlineBase.Resources.Language.ErrorMessages.Old_Mindview_File);
                }
                catch (Exception ex)
                {
                    HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");

                    if (ex is HttpExceptionEx)
                    { 
                        // Only the FileAlreadyExist id of HttpExceptionEx becomes 409
                        // "duplicatename". Every other exception is logged and returned as 500
                        // "unknownerror".
                        if (((HttpExceptionEx)ex).ExceptionId == HttpExceptionEx.ExceptionIdEnum.FileAlreadyExist)
                        {
                            HttpContext.Current.Response.AppendHeader("errorcode", "duplicatename");
                            return Request.CreateErrorResponse(HttpStatusCode.Conflict, OnlineBase.Resources.Language.ErrorMessages.Duplicate_filename);
                        }
                    }

                    HttpContext.Current.Response.AppendHeader("errorcode", "unknownerror");
                    Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                    return Request.CreateErrorResponse(HttpStatusCode.InternalServerError, OnlineBase.Resources.Language.ErrorMessages.Unknown_error_occurred);


                }
            }
        }

        [HttpGet]
        public IHttpActionResult HasAccessToFile(Guid fileid)
        {
            var accessType = new FileAction(fileid).GetAccessForUser(LicenseBase.Db.Action.UserLogin.CurrentUser.Id);
            bool result = (accessType == AccessType.Read || accessType == AccessType.Write);
            return Ok(result);
        }

        /// <summary>
        /// Redirects are followed one at a time, so each address they lead to is checked too; null
        /// when one is not public.
        /// </summary>
        private static WebResponse GetPublicResponse(Uri uri)
        {
            // At most 10 requests are made, and the host is re-checked before each one. Exhausting
            // the hops, or meeting a non-public host, returns null.
            for (int i = 0; i < 10 && IsPublicHost(uri); i++)
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                // Automatic redirects are turned off so each Location is seen here and checked
                // before it is requested.
                request.AllowAutoRedirect = false;
                // HttpWebRequest.GetResponse throws WebException for 4xx and 5xx statuses, so only
                // success and redirect responses arrive here.
                var response = (HttpWebResponse)request.GetResponse();
                var location = response.Headers["Location"];
                // A status outside 3xx, or a 3xx without Location, is returned open to the caller,
                // who disposes it.
                if ((int)response.StatusCode / 100 != 3 || location == null)
                    return response;
                response.Close();
                uri = new Uri(uri, location);
            }
            return null;
        }

        /// <summary>
        /// Resolves the host and returns true only if it has at least one address and every address
        /// lies outside loopback, private, link-local, multicast and similar non-public ranges.
        /// </summary>
        private static bool IsPublicHost(Uri uri)
        {
            IPAddress[] addresses;
            try
            {
                // A name that cannot be resolved counts as not public.
                addresses = Dns.GetHostAddresses(uri.DnsSafeHost);
            }
            catch (Exception)
            {
                return false;
            }
            if (addresses.Length == 0)
                return false;
            foreach (var ip in addresses)
            {
                // IPv4-mapped IPv6 addresses are unwrapped so the IPv4 range rules below apply to
                // them.
                var a = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
                if (IPAddress.IsLoopback(a) || a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.IsIPv6Multicast)
                    return false;
                var b = a.GetAddressBytes();
                if (a.AddressFamily == AddressFamily.InterNetwork)
                {
                    if (b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224 ||
                        (b[0] == 169 && b[1] == 254) ||
                        (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                        (b[0] == 192 && b[1] == 168) ||
                        (b[0] == 100 && b[1] >= 64 && b[1] <= 127))
                        return false;
                }
                else if (a.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // Rejects the unspecified address and fc00::/7 unique-local addresses: masking
                    // the first byte with 0xfe turns both 0xfc and 0xfd into 0xfc.
                    if (a.Equals(IPAddress.IPv6Any) || (b[0] & 0xfe) == 0xfc)
                        return false;
                }
                else
                {
                    // Any address family other than IPv4 or IPv6 is rejected.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a response with the given status and a body of the shape {"Message": message}.
        /// </summary>
        private HttpResponseMessage CreateError(HttpStatusCode code, string message)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            result.Add("Message", message);
            return Request.CreateResponse(code, result);
        }
    }

}
