/*
 * Web API controller for the folder tree: reading folders, moving files and folders, sharing,
 * creating, renaming and deleting. Each action builds a FolderAction, FileAction or
 * FolderSharingAction for the ids it receives and returns JSON produced by those objects. Most
 * actions log unexpected exceptions through Elmah and answer 400 with a generic localized message.
 * The move and rename actions first check whether a SqlException came from a name clash so they
 * can report a duplicate name instead. After a change, several actions construct a fresh action
 * object for the same id before reading the JSON they return.
 */
using StorageBase.Db;
using StorageBase.Db.Action;
using StorageBase.Db.Model;
using StorageBase.JSON;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using OnlineBase.Resources.Language;

namespace StorageBase.Controllers
{
    public class FolderApiController : StorageBaseApiController
    {        

        /// <summary>
        /// With no folderId it answers with a synthetic root built here; otherwise it answers with
        /// the stored folder's JSON to the requested depth. Any failure is logged and turned into a
        /// 400.
        /// </summary>
        [ResponseType(typeof(JSONFolder))]
        [HttpGet]
        public System.Web.Http.IHttpActionResult Get(Guid? folderId = null, int depth = 1)
        {
            JSONFolder retFolder;
            try
            {
                // d is a plain copy of depth and is only used for the root branch.
                int d = depth;
                if (folderId == null)
                {
                    // The root is not a stored folder, so its record is made here with Guid.Empty
                    // as id and the caller's UserId as owner. It is then filled from the
                    // root-level files and folders.
                    retFolder = new JSONFolder
                    {
                        Id = Guid.Empty,
                        Name = "Root",
                        UserId = this.UserId
                    };
                    retFolder.ChildFiles = FolderAction.GetRootFiles();
                    retFolder.ChildFolders = FolderAction.GetRootFolders(d);
                }
                else
                {
                    
                    FolderAction folder = new FolderAction(folderId.Value);
                    retFolder = folder.GetJsonFolder(depth);
                }
                return Ok(retFolder);
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        /// <summary>
        /// Returns a two-element array: index 0 lists files that moved, index 1 lists files whose
        /// move threw. With more than one id, each file is tried on its own and failures are
        /// swallowed. With exactly one id, a failure is mapped to a specific 400 message. The
        /// single-file branch reads fileid[0] outside any try, so an empty list raises out of the
        /// action instead of producing a 400.
        /// </summary>
        [HttpPost]
        public System.Web.Http.IHttpActionResult MoveFile(List<Guid> fileid, Guid? folderid)
        {
            List<JSONFile> rsFiles = new List<JSONFile>(),
                nrsFiles = new List<JSONFile>();
            // The array holds references to the two lists, so files added to rsFiles and nrsFiles
            // below appear in the response without rebuilding it.
            List<JSONFile>[] returnarray = new List<JSONFile>[2] { rsFiles, nrsFiles };

            if (fileid.Count > 1)
            {
                for (int i = 0; i < fileid.Count; i++)
                {
                    // The FileAction is constructed before the try, so an exception from the
                    // constructor ends the whole loop rather than marking only that file as
                    // failed.
                    var file = new FileAction(fileid[i]);
                    try
                    {
                        file.Move(folderid);
                    }
                    catch (Exception)
                    {
                            //fangar alle fejl
                        nrsFiles.Add(file.GetJsonFile());
                        // Skips the success add below, so a file lands in exactly one of the two
                        // lists.
                        continue;
                    }
                    rsFiles.Add(file.GetJsonFile());
                }
                return Ok(returnarray);
            }
            else
            {
                // With one id, the exception type chooses the message.
                FileAction faction = new FileAction(fileid[0]);
                try
                {
                    faction.Move(folderid);
                }
                catch (Exception ex)
                {
                    // A SqlException counts as a duplicate name only when
                    // ExceptionFileAlreadyExist finds a file with this name in the target folder.
                    // Any other SQL error falls through to the generic logged response.
                    if (ex is SqlException)
                    {
                        if (FileAction.ExceptionFileAlreadyExist(faction.Name, folderid))
                        {
                            return BadRequest(ErrorMessages.Duplicate_filename);
                        }
                    }
                    else if(ex is OnlineBase.Security.DBAccess.UpdateNotAllowed)
                    {
                        // UpdateNotAllowed from the move is reported as an attempt to move into
                        // another user's folder and is not logged.
                        return BadRequest(ErrorMessages.Unable_to_move_to_other_users_folder);
                    }
                    // Reached for every exception not matched above, including SqlExceptions that
                    // are not a name clash.
                    Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                    return BadRequest(ErrorMessages.Unknown_error_occurred);
                }
                // The JSON is read after the move, so it comes from the same instance that
                // performed it.
                var fileJson = faction.GetJsonFile();
                rsFiles.Add(fileJson);
                return Ok(returnarray);
            }
        }

        /// <summary>
        /// Moves folder sfolderid under tfolderid. The response is built from a second FolderAction
        /// created after the move, not from the instance that performed it.
        /// </summary>
        [HttpPost]
        public System.Web.Http.IHttpActionResult MoveFolder(Guid? tfolderid, Guid sfolderid)
        {
            FolderAction folderaction = new FolderAction(sfolderid);
            try
            {
                folderaction.Move(tfolderid);
                folderaction = new FolderAction(sfolderid);
                JSONFolder nfolderJson = folderaction.GetJsonFolder();
                return Ok(nfolderJson);
            }
            catch (Exception ex)
            {
                if (ex is SqlException)
                {
                    // On a SqlException, another fresh FolderAction looks up the source folder's
                    // name, and the code checks whether tfolderid already holds a folder with that
                    // name.
                    if (FolderAction.ExceptionFolderAlreadyExist(new FolderAction(sfolderid).Name, tfolderid))
                    {
                        return BadRequest(ErrorMessages.Duplicate_foldername);
                    }
                }
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        /// <summary>
        /// Returns the list from GetUsersWithAccessNoOwner for the folder Id; failures are logged
        /// and become a 400.
        /// </summary>
        [HttpPost]
        public System.Web.Http.IHttpActionResult GetUsersWithAccess(Guid Id)
        {
            try
            {
                List<JSONAccessDescriptor> ret = new FolderSharingAction(Id).GetUsersWithAccessNoOwner();
                return Ok(ret);
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }

        }

        /// <summary>
        /// Has no try/catch, so any exception from FolderSharingAction goes to Web API's default
        /// error handling without Elmah logging.
        /// </summary>
        [HttpPost]
        public System.Web.Http.IHttpActionResult GetColaborators(Guid Id)
        {
            List<JSONAccessDescriptor> ret = new FolderSharingAction(Id).GetUserAccess();
            return Ok(ret);
        }

        /// <summary>
        /// Groups every item shared with the caller by the id of the user who owns it.
        /// ContainsItems remembers the highest access already taken for each folder or file id. A
        /// descriptor is skipped unless its access is strictly higher than that value. Example:
        /// rows for folder F with access A and then a higher access B give two SharedItems for F,
        /// while B then A gives one. An earlier entry is never removed.
        /// </summary>
        [HttpPost]
        public System.Web.Http.IHttpActionResult GetSharedWithMe(int depth)
        {
            try
            {
                //Users with shared documents: folder/file
                Dictionary<Guid, List<SharedItem>> retVal = new Dictionary<Guid, List<SharedItem>>();
                //get a simple dataset with only the essential data (colaborator_id, file_id, workspace_id)
                IEnumerable<Accessdescriptor> AccessDescriptors = FolderSharingAction.GetSharedWithMeSimple();
                //to prevent multiple workspaces or files we store the dataset you have already try to add
                Dictionary<Guid, AccessType> ContainsItems = new Dictionary<Guid, AccessType>();
                //Iterate the data from SQL
                foreach (Accessdescriptor accessdesc in AccessDescriptors)
                {
                    //current range of data, store data to return with SharedItems list below
                    SharedItem item = new SharedItem();
                    // Each descriptor becomes its own SharedItem carrying that row's access level.
                    item.access = accessdesc.Access;
                    //data saved is based on type (pr discriptor can i only contain file or workspace)
                    Guid userid;
                    // A non-null Workspace_Id marks a folder share; otherwise File_Id is read with
                    // .Value. A row with both null therefore throws, which the outer catch turns
                    // into a 400. The owning user id is taken from the loaded folder's or file's
                    // UserId.
                    if (accessdesc.Workspace_Id != null)
                    {
                        //prevent multiple of the same folder
                        if (ContainsItems.ContainsKey(accessdesc.Workspace_Id.Value))
                        {
                            //if this is already in the list and the access is the same or lower then we remove
                            if (ContainsItems[accessdesc.Workspace_Id.Value] >= accessdesc.Access)
                            {
                                // Same or lower access than an entry already taken for this
                                // folder, so the row adds nothing.
                                continue;
                            }
                        }
                        //Insert or reset the data
                        if (ContainsItems.ContainsKey(accessdesc.Workspace_Id.Value))
                        {
                            // Raises the remembered access so that only a still higher level can
                            // add this folder again.
                            ContainsItems[accessdesc.Workspace_Id.Value] = accessdesc.Access;
                        }
                        else
                        {
                            ContainsItems.Add(accessdesc.Workspace_Id.Value, accessdesc.Access);
                        }
                        //retrive the workspace...
                        item.folder = new FolderAction(accessdesc.Workspace_Id.Value).GetJsonFolder(depth);
                        //the userid is based on the workspace-user...
                        userid = item.folder.UserId;
                    }
                    else
                    {
                        //prevent multiple of the same file, if we there allready is then we only contine on if it has a higher access if not continue
                        if (ContainsItems.ContainsKey(accessdesc.File_Id.Value))
                        {
                            //if this is already in the list and the access is the same or lower then we remove
                            if (ContainsItems[accessdesc.File_Id.Value] >= accessdesc.Access)
                            {
                                // Same rule as for folders: equal or lower access than an entry
                                // already taken is skipped.
                                continue;
                            }
                        }
                        //Insert or empty the data
                        if (ContainsItems.ContainsKey(accessdesc.File_Id.Value))
                        {
                            ContainsItems[accessdesc.File_Id.Value] = accessdesc.Access;
                        }
                        else
                        {
                            ContainsItems.Add(accessdesc.File_Id.Value, accessdesc.Access);
                        }
                        //retrive the file...
                        item.file = new FileAction(accessdesc.File_Id.Value).GetJsonFile();
                        //the userid is based on the file-user...
                        userid = item.file.UserId;
                    }
                    //if the list no does not contain the userid we initialise it now...
                    if (!retVal.ContainsKey(userid))
                    {
                        // Creates the owner's bucket the first time one of their items is seen.
                        retVal.Add(userid, new List<SharedItem>());
                    }
                    //add 1 share item to the folder
                    retVal[userid].Add(item);
                }
                //give the list back
                return Ok(retVal);
            }
            catch(Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        //Sets the access to a folder for unique users (not colaborators on parent folder)
        [HttpPost]
        public System.Web.Http.IHttpActionResult SetSharing(Guid Id, List<JSONAccessDescriptor> accesses, bool mvo = false, string language = null)
        {
            try
            {
                if (language == null)
                {
                    // Without an explicit language, the language stored on the logged-in user's
                    // record is passed to SetSharing.
                    language = LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser.Language;
                }
                // mvo and language go unchanged to SetSharing. The result is then re-read through
                // a new FolderSharingAction, so the response shows the state after the write.
                new FolderSharingAction(Id).SetSharing(accesses, mvo, language);
                List<JSONAccessDescriptor> ret = new FolderSharingAction(Id).GetUsersWithAccessNoOwner();
                return Ok(ret);
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        [ResponseType(typeof(JSONFolder))]
        [HttpPost]
        public System.Web.Http.IHttpActionResult Create(JSONFolder folder)
        {
            try
            {
                // Only Name and ParentId are read from the posted folder; any Id or children in
                // the body are ignored.
                JSONFolder newFolder = FolderAction.CreateSWFolder(folder.Name, folder.ParentId);
                return Ok(newFolder);
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }
        [ResponseType(typeof(bool))]
        [HttpDelete]
        public System.Web.Http.IHttpActionResult Delete(Guid id)
        {
            try
            {
                // Returns true on success; any failure is logged and becomes a 400 rather than
                // false.
                FolderAction faction = new FolderAction(id);
                faction.Delete();
                return Ok(true);
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        [ResponseType(typeof(bool))]
        [HttpPost]
        public System.Web.Http.IHttpActionResult DeleteMulti(List<Guid> ids)
        {
            // Each id is tried on its own. Failures are silently skipped, not logged, and only the
            // ids that were deleted come back, in input order.
            List<Guid> deletedIds = new List<Guid>();
            foreach(Guid Id in ids)
            {
                try
                {
                    FolderAction faction = new FolderAction(Id);
                    faction.Delete();
                    deletedIds.Add(Id);
                }
                catch(Exception)
                {
                }
            }
            return Ok(deletedIds);
        }

        [ResponseType(typeof(JSONFolder))]
        [HttpPost]
        public System.Web.Http.IHttpActionResult Update(JSONFolder folder)
        {
            FolderAction faction = null;
            try
            {
                // Renames the folder and returns its JSON re-read from the same instance.
                faction = new FolderAction(folder.Id);
                faction.Rename(folder.Name);
                JSONFolder retFolder = faction.GetJsonFolder();
                return Ok(retFolder);
            }
            catch (Exception ex)
            {
                // Added before any branch so that browser scripts on a cross-origin request may
                // read the custom errorcode header set below.
                System.Web.HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                if (ex is SqlException)
                {
                    // A SqlException is reported as a duplicate only when the folder action
                    // confirms that the new name already exists. In that case the errorcode header
                    // is set to duplicatename.
                    if (faction.ExceptionFolderAlreadyExist(folder.Name))
                    {
                        System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "duplicatename");
                        return BadRequest(ErrorMessages.Duplicate_foldername);
                    }
                }
                else if (ex is OnlineBase.HttpExceptionEx)
                {
                    // HttpExceptionEx from Rename is treated as a name with illegal characters and
                    // flagged with errorcode illegalchar; it is not logged.
                    System.Web.HttpContext.Current.Response.AppendHeader("errorcode", "illegalchar");
                    return BadRequest(ErrorMessages.Filename_must_not_contain_illegal_characters);
                }
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }
    }
}
