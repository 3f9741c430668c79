/*
 * Manages stored files: lookup, creation with unique names, copying, moving, recycle-bin round
 * trips, deletion, access checks, and publishing maps to an external public-maps web service. An
 * instance wraps one file record, which Item loads lazily from the storage database connection,
 * while static helpers work by user id or file id. Access is decided from the file's owner, its
 * workspace folder and its access descriptors, and CheckSecurity caches the result in the current
 * HTTP request's item bag. Publishing copies the map into a new blob container and then posts JSON
 * with Basic authentication built from settings; on failure the container is deleted again.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using Dapper;
using DapperExtensions;
using ICSharpCode.SharpZipLib.Zip;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using OnlineBase;
using OnlineBase.Converter;
using OnlineBase.Db;
using OnlineBase.JSON;
using OnlineBase.Model;
using OnlineBase.Security;
using static OnlineBase.Security.DBAccess;
using StorageBase.Core;
using StorageBase.Db.LazyLoad;
using StorageBase.Db.Model;
using StorageBase.JSON;
using StorageBase.WorkServerInterface;
using ALTALIXBase;
using Elmah;
using File = StorageBase.Db.Model.File;

namespace StorageBase.Db.Action
{
    /// <summary>
    /// Each instance acts on one file, identified by the ItemId and cached _item it inherits from
    /// ItemAction.
    /// </summary>
    public class FileAction : ItemAction<FileLazyLoaded, File>
    {
        public FileAction(Guid id) : base(id)
        {
        }

        /// <summary>
        /// The name lookup runs before the base constructor and is scoped to the current user's id,
        /// so the wrapped record is whatever that lookup returned for this folder and name.
        /// </summary>
        public FileAction(Guid? folderid, string name) : base(new FileLazyLoaded(GetFileByName(folderid, name)))
        {
        }

        public FileAction(File file) : base(new FileLazyLoaded(file))
        {
        }

        public FileAction(FileLazyLoaded file) : base(file)
        {
        }

        protected override FileLazyLoaded Item
        {
            get
            {
                // When no record exists, null is returned without caching anything, so every later
                // read of Item queries the database again.
                if (_item == null)
                {
                    var file = Get(ItemId);
                    if (file == null)
                        return null;
                    _item = new FileLazyLoaded(file);
                }

                return _item;
            }
        }

        /// <summary>
        /// When bypasssecurity is false, a file the current user cannot see raises ViewNotAllowed
        /// before any conversion takes place.
        /// </summary>
        public JSONFile GetJsonFile(bool bypasssecurity = false)
        {
            // Check security
            if (!bypasssecurity && Item.GetAccess() == AccessType.None)
                throw new ViewNotAllowed(Item);
            return (JSONFile) JsonConverterFactory.Instance.Convert(Item);
        }

        public static File Get(Guid Id)
        {
            return StorageContext.Current.Connection.Get<File>(Id);
        }

        /// <summary>
        /// The search is limited to the current user's files, so a same-named file owned by someone
        /// else is not found.
        /// </summary>
        protected static File GetFileByName(Guid? folderid, string name)
        {
            var userid = UserLogin.CurrentUser.Id;
            return StorageContext.Current.GetFileByName(userid, name, folderid);
        }

        /// <summary>
        /// Returns null when no file matches, but a file that exists and is not visible still
        /// throws ViewNotAllowed from GetJsonFile.
        /// </summary>
        public static JSONFile GetJSONFileByName(Guid folderid, string name)
        {
            var userid = UserLogin.CurrentUser.Id;
            var file = StorageContext.Current.GetFileByName(userid, name, folderid);

            if (file == null)
                return null;

            var bsa = new FileAction(file);

            return bsa.GetJsonFile();
        }

        /// <summary>
        /// Result positions match input positions: any id that fails to load or convert, for any
        /// exception, yields null in its slot. For example, ids [a, b, c] where b is not visible
        /// give [JSON a, null, JSON c].
        /// </summary>
        public static List<JSONFile> GetList(List<Guid> fileids)
        {
            var ret = new List<JSONFile>();
            foreach (var fileid in fileids)
            {
                try
                {
                    var json = new FileAction(fileid).GetJsonFile();
                    ret.Add(json);
                }
                catch (Exception)
                {
                    ret.Add(null);
                }
            }

            return ret;
        }

        /// <summary>
        /// Unlike GetList, an exception from any single file propagates and discards the partial
        /// list.
        /// </summary>
        public static List<JSONFile> GetMVDXFiles(Guid userid)
        {
            var ret = new List<JSONFile>();

            foreach (var file in StorageContext.Current.GetMVDXFiles(userid))
            {
                ret.Add(new FileAction(file).GetJsonFile());
            }

            return ret;
        }

        /// <summary>
        /// The blob account name and key are read from settings each time an instance is built.
        /// PublishMap and UpdatePreview use them for their blob uploads.
        /// </summary>
        private string AccountName = Settings.GetSetting("PublicMapBlobAccountName");
        private string PrimaryKey = Settings.GetSetting("PublicMapBlobPrimaryKey");

        /// <summary>
        /// The request cache key is "FilecAccess" followed by the file id. A cached None is treated
        /// as a cache miss, so access is computed again. Outside an HTTP request nothing is cached
        /// and Item.GetAccess runs on every call.
        /// </summary>
        public void CheckSecurity(AccessType access)
        {
            var thisaccess = AccessType.None;
            var key = "FilecAccess" + ItemId.ToString();
            if (HttpContextFactory.Current != null && HttpContextFactory.Current.Items.Contains(key))
            {
                thisaccess = (AccessType) HttpContextFactory.Current.Items[key];
            }

            // if the cache didn't store, do it again
            if (thisaccess == AccessType.None)
            {
                // No access at all rejects every request, read or write.
                thisaccess = Item.GetAccess();
                if (thisaccess == AccessType.None)
                    throw new ViewNotAllowed(Item);
            }

            // Only a write request against read access is rejected here. A read request against
            // write access passes.
            if (access == AccessType.Write && thisaccess == AccessType.Read)
                throw new UpdateNotAllowed(Item);

            // Cache it
            if (HttpContextFactory.Current != null)
                HttpContextFactory.Current.Items[key] = thisaccess;
        }

        public static long UsedStorage(Guid userid)
        {
            return StorageContext.Current.GetUsedStorage(userid);
        }

        public static int VisibleFileCount(Guid userid)
        {
            return StorageContext.Current.GetVisibleFileCount(userid);
        }

        public static int VisibleMindmapCount(Guid userid)
        {
            return StorageContext.Current.GetVisibleMindmapFileCount(userid);
        }

        public class FileAlreadyExistException : Exception
        {
            public FileAlreadyExistException() : base("The file already exist")
            {
            }
        }

        /// <summary>
        /// Returns true when the current user already has a file with this name in the given
        /// folder, using the same per-user lookup as GetFileByName.
        /// </summary>
        public static bool ExceptionFileAlreadyExist(string filename, Guid? folderid)
        {
            var me = UserLogin.CurrentUser.DbUser;
            return StorageContext.Current.GetFileByName(me.Id, filename, folderid) != null;
        }

        public class MultiplePartsInBinaryFileException : Exception
        {
            public MultiplePartsInBinaryFileException()
                : base("You can not create multiple parts in a binary file")
            {
            }
        }

        public class FileOpenException : Exception
        {
            public FileOpenException() : base("The file is open")
            {
            }
        }

        public class MvdxFileNotMindView6 : Exception
        {
            public MvdxFileNotMindView6() : base("This mvdx file is not from MindView 6")
            {
            }
        }

        public class PasswordprotectedFile : Exception
        {
            public PasswordprotectedFile() : base("File_password_protected")
            {
            }
        }

        /// <summary>
        /// When me is null the current user is used. A parent folder must belong to that user, and
        /// the new file takes on the folder's workspace. Binary files get their single part right
        /// after insertion. The returned JSON goes through the normal access check.
        /// </summary>
        public static JSONFile CreateNewFile(string name, Guid? parentFolderid, bool binary, DbUser me,
            bool publicmap = false, bool autorename = true)
        {
            if (me == null)
                me = UserLogin.CurrentUser.DbUser;

            // check filename
            if (!StringValidator.IsValidFileName(name))
            {
                throw HttpExceptionEx.InvalidFileName();
            }

            var file = new File();
            if (parentFolderid != null)
            {
                // Ownership is checked against the folder's User_Id, so folders shared with this
                // user are refused with UpdateNotAllowed.
                var folder = new FolderLazyLoaded(FolderAction.Get((Guid) parentFolderid));
                if (folder.User_Id != me.Id)
                    throw new UpdateNotAllowed(folder);
                file.Workspace_Id = folder.Workspace_Id;
            }

            // some initializes
            file.User_Id = me.Id;
            file.Parent_Id = parentFolderid;
            file.ModifyDate = DateTime.UtcNow;
            file.CreateDate = DateTime.UtcNow;
            file.Name = name;
            file.ModifyByUserId = me.Id;
            file.ModifyByUser = me.Name;
            file.Binary = binary;
            file.Size = 0;
            file.Hidden = false;
            file.PublicMap = publicmap;

            // insert storage
            file.Storage_Id = StorageManager.GetBestStorage(GetPreferrecDataCenter(me), false).Id;

            // insert filename
            var success = false;
            // Up to five insert attempts are made. With autorename, each attempt first picks a
            // free name from the current file.Name, so a clash on "a(1).txt" during a retry leads
            // to "a(1)(1).txt". Without autorename the same name is tried all five times.
            for (var i = 0; i < 5; ++i)
            {
                if (autorename)
                    file.Name = new FileAction(file).GetNextFileName(parentFolderid);
                try
                {
                    StorageContext.Current.Connection.Insert(file);
                    success = true;
                }
                catch (SqlException)
                {
                    continue;
                }

                break;
            }

            if (!success)
                throw HttpExceptionEx.FileAlreadyExist();

            if (binary)
            {
                // The part takes the requested name argument, not file.Name, so it keeps the
                // original name even when autorename changed the file's name.
                new FileAction(file).CreatePartObject(name); // bin file part
            }

            var folderAction = new FileAction(file);
            return folderAction.GetJsonFile();
        }

        public static void EnableFilesForUser(Guid userId)
        {
            StorageContext.Current.EnableFilesForUser(userId);
        }

        public static void DisableMindmapFilesForUser(Guid userId)
        {
            StorageContext.Current.DisableFilesForUser(userId);
        }

        public static void DisableAllMindmapFilesForUser(Guid userId)
        {
            StorageContext.Current.DisableAllFilesForUser(userId);
        }

        /// <summary>
        /// Builds a slash-separated path by walking parent folders up to the root. For example,
        /// file "c.txt" in folder "B" inside root folder "A" yields "A/B/c.txt".
        /// RestoreFromRecycleBin splits this path to rebuild the folders.
        /// </summary>
        private string GetFullNameAndTimestamp()
        {
            var path = Name;
            var parentId = Parent_Id;
            while (parentId != null)
            {
                var folder = FolderAction.Get((Guid) parentId);
                path = folder.Name + "/" + path;
                parentId = folder.Parent_Id;
            }

            return path;
        }

        public static void UpdateModifyByUserName(Guid userid, string newname)
        {
            StorageContext.Current.FilesUpdateModifiedByUserName(userid, newname);
        }

        public static void DeleteHiddenFiles()
        {
            var files = StorageContext.Current.GetHiddenFiles();

            foreach (var file in files)
            {
                new FileAction(file).Delete(true);
            }
        }

        /// <summary>
        /// The file keeps its full original path as its name inside the recycle bin, so it can
        /// later be restored to the same folders.
        /// </summary>
        public void MoveToRecycleBin()
        {
            var recyclebin = FolderAction.GetRecycleBin(Item.User_Id);
            var newName = GetFullNameAndTimestamp();

            // Paths over 255 characters keep their first 219 characters behind a 36-character
            // GUID, giving exactly 255. For example, a 300-character path becomes GUID plus 219
            // characters. RestoreFromRecycleBin treats that GUID prefix as a signal to restore to
            // the root.
            if (newName.Length > 255)
            {
                newName = newName.Substring(0, 219);
                newName = Guid.NewGuid().ToString() + newName;
            }

            Item.Name = newName;
            Item.Parent_Id = recyclebin.Id;

            StorageContext.Current.Connection.Update((File) Item);

            // remove all file sharing
            new FileSharingAction(Item).RemoveAllSharing();
        }

        /// <summary>
        /// Disabling keeps the file in its folder and only sets the flag, but still removes all
        /// sharing, just as moving to the recycle bin does.
        /// </summary>
        public void DisableFile()
        {
            Item.Disabled = true;
            StorageContext.Current.Connection.Update((File) Item);

            // remove all file sharing
            new FileSharingAction(Item).RemoveAllSharing();
        }

        /// <summary>
        /// Every file in the user's recycle bin goes back to its recorded path, not to the root.
        /// </summary>
        public static void RestoreAllRecycleBin(Guid userid)
        {
            var folderAction = new FolderAction(FolderAction.GetRecycleBin(userid).Id);

            foreach (var file in folderAction.GetFiles())
            {
                new FileAction(file).RestoreFromRecycleBin(false);
            }
        }

        /// <summary>
        /// The last path segment becomes the file name. Restoring to the root happens when
        /// restoretoroot is set, when the stored name has no folder segments, or when its first 36
        /// characters parse as a GUID. Otherwise each folder on the path is found or created in
        /// turn. For example, "A/B/c.txt" ends up in A/B as "c.txt", or as the next free name.
        /// </summary>
        public void RestoreFromRecycleBin(bool restoretoroot)
        {
            // First we restore the entire path of folders
            var paths = Item.Name.Split(new[] {"/"}, StringSplitOptions.RemoveEmptyEntries);
            var filename = paths[paths.Length - 1];

            Guid? path = null;
            if (Item.Name.Length > 36 | restoretoroot || paths.Length == 1) // MoveToRecyleBin inserts guids before folders...
            {
                var guid = "";
                if (Item.Name.Length > 36)
                    guid = Item.Name.Substring(0, 36);
                Guid parsedGuid;
                if (restoretoroot || paths.Length == 1 || Guid.TryParse(guid, out parsedGuid))
                {
                    Item.Parent_Id = null;
                    Item.Name = filename;
                    // Renaming after clearing Parent_Id checks the root's existing names, so a
                    // restored file never overwrites a same-named root file.
                    Item.Name = GetNextFileName(null);
                    StorageContext.Current.Connection.Update((File) Item);
                    return;
                }
            }

            for (var i = 0; i < paths.Length - 1; i++)
            {
                // Each folder is looked up by name under the previously resolved parent, which is
                // null for the first segment, within the file owner's folders. Missing folders are
                // created for that owner.
                var folder = StorageContext.Current.GetFolderByName(paths[i], path, User_Id);
                if (folder == null)
                    folder = FolderAction.CreateNewFolderForUser(User_Id, paths[i], path, false);

                path = folder.Id;
            }

            Item.Name = filename;
            Item.Parent_Id = path; // we expect the folder to exists

            Item.Name = GetNextFileName(path);
            StorageContext.Current.Connection.Update((File) Item);
        }

        /// <summary>
        /// The preferred data center is cached on the user record. When it is NotSet, it is fetched
        /// once from settings and saved through the license database, so later calls skip that
        /// lookup.
        /// </summary>
        public static EDatacenter GetPreferrecDataCenter(DbUser me)
        {
            var preferred = me.PreferredDataCenter; // just return the cached one 
            if (preferred == EDatacenter.NotSet)
            {
                preferred = ALTALIXSettings.GetDataCenter();

                me.PreferredDataCenter = preferred;
                LicenseContext.Current.Connection.Update(me);
            }

            return preferred;
        }

        public static IEnumerable<File> GetNonHiddenFiles(Guid userId)
        {
            return StorageContext.Current.GetNonHiddenFiles(userId);
        }

        public static IEnumerable<File> GetFilesByUser(Guid userId)
        {
            return StorageContext.Current.GetFilesByUser(userId);
        }

        /// <summary>
        /// An open document is first given a chance to drop inactive users; if it is still not
        /// CLOSED, FileOpenException stops the delete before anything is removed. bypasssecurity is
        /// passed on to each part delete.
        /// </summary>
        public void Delete(bool bypasssecurity = false)
        {
            var openState = GetOpenState();

            if (openState != OpenDocument.OpenState.CLOSED)
            {
                WorkServerInstance.WorkServer.RemoveInactiveUsers(Item.Id);

                openState = GetOpenState();

                if (openState != OpenDocument.OpenState.CLOSED)
                    throw new FileOpenException();
            }

            // All part deletes and the file delete run in one transaction scope. Complete is
            // reached only after all of them succeed, so an exception partway through leaves the
            // scope uncompleted.
            using (var trans = new StorageTransactionScope())
            {
                // delete all children
                foreach (var part in Item.Parts)
                {
                    new PartAction(part).Delete(bypasssecurity);
                }

                StorageContext.Current.Connection.Delete((File) Item);
                trans.Complete();
            }
        }

        /// <summary>
        /// Removes three sets of access descriptors: those granted to the user, those on the user's
        /// files, and those on the user's folders.
        /// </summary>
        public static void RemoveUsersShares(Guid userid)
        {
            StorageContext.Current.DeleteUsersAccessDescriptors(userid);
            StorageContext.Current.DeleteAccessDescriptorForUsersFiles(userid);
            StorageContext.Current.DeleteAccessDescriptorsForUsersFolders(userid);
        }

        public static JSONFile UploadFile(Guid? folderid, string name, string path)
        {
            return null;
        }

        /// <summary>
        /// The copy is created inside a transaction under a name that is free in the target folder,
        /// and it keeps the Binary flag. Binary content is copied as a raw stream. Other files are
        /// flattened to a temporary file and parsed back into parts of the new file.
        /// </summary>
        public JSONFile CopyFile(Guid? targetfolder)
        {
            JSONFile toFile;
            using (var trans = new StorageTransactionScope())
            {
                var me = UserLogin.CurrentUser.DbUser;
                toFile = CreateNewFile(GetNextFileName(targetfolder), targetfolder, Item.Binary, me);

                var filein = new FileIOAction(ItemId);
                var fileout = new FileIOAction(toFile.Id);

                if (Item.Binary)
                {
                    // binary file is easy
                    Stream source = filein.GetReadStream();
                    using (Stream dest = fileout.GetWriteStream())
                    {
                        source.CopyTo(dest);
                    }
                }
                else
                {
                    // non-binary file is more tricky
                    // we need to create a temp file.
                    var tempfilename = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

                    using (var target = System.IO.File.Create(tempfilename))
                    {
                        filein.CopyToStream(target, FileIOAction.MindViewSaveMode.SaveMode_Flat);
                    }

                    using (var inStream = System.IO.File.Open(tempfilename, FileMode.Open))
                    {
                        // Reading the flat stream back creates the new file's parts rather than
                        // copying the parts one by one.
                        fileout.CreatePartsMvdxStream(inStream, ConvertToFlatXml.MindViewConvertMode.convertversion6AndNewer);
                    }

                    System.IO.File.Delete(tempfilename);
                }

                trans.Complete();
            }

            // The JSON is loaded again after the transaction completes, because the object from
            // CreateNewFile was built before any content was copied.
            toFile = new FileAction(toFile.Id).GetJsonFile();

            return toFile;
        }

        /// <summary>
        /// Sibling names are lowercased and sorted so BinarySearch can test membership regardless
        /// of case. The current name is returned as is when free. Otherwise "name(k).ext" is tried
        /// for k from 1 to 999. For example, if "Plan.mvdx" and "plan(1).mvdx" exist, the result is
        /// "Plan(2).mvdx".
        /// </summary>
        private string GetNextFileName(Guid? targetfolder)
        {
            IList<JSONFile> childFiles;
            if (targetfolder == null)
                childFiles = FolderAction.GetRootFiles(true);
            else
                childFiles = new FolderAction((Guid) targetfolder).GetJsonFolder(2).ChildFiles;
            var names = new List<string>();
            foreach (var childFile in childFiles)
            {
                names.Add(childFile.Name.ToLower());
            }

            names.Sort();
            if (names.BinarySearch(Item.Name.ToLower()) < 0)
                //set the file's name to the requested name
                return Item.Name;

            //find next unused sequential name
            string strTest; //use to test unique names
            //name paths,use k as counter
            for (var k = 1; k < 1000; k++)
            {
                strTest = Path.GetFileNameWithoutExtension(Item.Name) + "(" + k + ")" +
                          Path.GetExtension(Item.Name);

                names.BinarySearch(strTest.ToLower());
                if (names.BinarySearch(strTest.ToLower()) < 0)
                    //if finds a unique name we are done
                    return strTest;
            }

            //if 1,000 versions of the original
            //file name, something is wrong:
            //use GUID instead to guarantee uniqueness
            return Path.GetFileNameWithoutExtension(Item.Name) + "(" + Guid.NewGuid().ToString() + ")" +
                   Path.GetExtension(Item.Name);
        }

        /// <summary>
        /// Both the file and the target folder must belong to the current user; a null target moves
        /// the file to the root. The workspace is cleared and then inherited from the target
        /// folder, if any.
        /// </summary>
        public void Move(Guid? parentfolderid)
        {
            // Check if the file belongs to the user
            if (User_Id != UserLogin.CurrentUser.Id)
                throw new UpdateNotAllowed(Item);

            // Check if the folder belongs to the user
            if (parentfolderid != null && new FolderAction((Guid) parentfolderid).User_Id != UserLogin.CurrentUser.Id)
                throw new UpdateNotAllowed(Item);

            // Check if  file has to inherit the workspace
            Item.Workspace_Id = null;
            if (parentfolderid != null)
            {
                var parentfolder = FolderAction.Get((Guid) parentfolderid);
                Guid? workspaceid = parentfolder.Workspace_Id;
                // A file entering a workspace loses all individual shares, since workspace files
                // get their access through the workspace folder; see GetAccessForUser.
                if (workspaceid != null)
                {
                    // Must remove all shares.
                    new FileSharingAction(Item).RemoveAllSharing();
                    Item.Workspace_Id = parentfolder.Workspace_Id;
                }
            }

            // Move
            Item.Shared = (new FileSharingAction(Item).IsShared());
            Item.Parent_Id = parentfolderid;
            StorageContext.Current.Connection.Update((File) Item);
        }

        /// <summary>
        /// Requires write access. After the stored rename, the work server is told the document's
        /// new name.
        /// </summary>
        public override void Rename(string name)
        {
            CheckSecurity(AccessType.Write);
            base.Rename(name);

            WorkServerInterface.WorkServerInstance.WorkServer.RenameDocument(ItemId, name);
        }


        /// <summary>
        /// Every file is hard-deleted with security bypassed, but a file that stays open still
        /// throws FileOpenException from Delete, which stops the method before folders are removed.
        /// Public-map deletion failures are swallowed. The return value is null.
        /// </summary>
        public static string DeleteByUser(Guid userid)
        {
            foreach (var file in StorageContext.Current.GetFilesByUser(userid))
            {
                new FileAction(file).Delete(true); // delete definitely deletes the file
            }

            StorageContext.Current.DeleteFoldersByUser(userid);
            try
            {
                // Task.Run plus Wait runs the async call synchronously. Its exceptions surface
                // wrapped in AggregateException and are absorbed by the catch-all below.
                var task = Task.Run(async () => await DeleteAllUsersPublicMaps(userid));
                task.Wait();
            }
            catch (Exception)
            {
                // Do nothing, we dont want to interuppt the deletion process!
            }

            return null;
        }

        /// <summary>
        /// Files are disabled rather than deleted, but the user's folders and public maps are still
        /// deleted.
        /// </summary>
        public static string DisableByUser(Guid userId)
        {
            // mindmaps only...
            DisableAllMindmapFilesForUser(userId);

            StorageContext.Current.DeleteFoldersByUser(userId);

            // Delete all public maps!!!!
            try
            {
                var task = Task.Run(async () => await DeleteAllUsersPublicMaps(userId));
                task.Wait();
            }
            catch (Exception)
            {
                // Do nothing, we dont want to interuppt the deletion process!
            }

            return null;
        }

        /// <summary>
        /// Checks run in this order: a missing file gives None, the owner gets Write, and a
        /// workspace file takes whatever access the workspace folder grants. A file whose Shared
        /// flag is explicitly false gives None. Otherwise the result is the greatest Access value
        /// among the user's descriptors, so Read plus Write yields Write.
        /// </summary>
        public AccessType GetAccessForUser(Guid userid)
        {
            if (Item == null)
                return AccessType.None;

            if (userid == Item.User_Id)
                return AccessType.Write;

            // Check the workspace level
            if (Item.Workspace_Id != null)
            {
                return new FolderAction((Guid) Item.Workspace_Id).GetAccessForUser(userid);
            }

            if (Item.Shared != null)
                if (!(bool) Item.Shared)
                    return AccessType.None;

            var retAccessType = AccessType.None;
            foreach (var accessDescriptor in StorageContext.Current.GetAccessDescriptorsForFileAndUser(ItemId, userid))
                if (accessDescriptor.Access > retAccessType)
                    retAccessType = accessDescriptor.Access;

            return retAccessType;
        }

        /// <summary>
        /// A missing record or a stored CLOSED state counts as closed. Otherwise the work server
        /// removes inactive users, and a false result is also treated as closed. On true, the state
        /// read before that call is returned.
        /// </summary>
        public OpenDocument.OpenState GetOpenState()
        {
            var openDocument = StorageContext.Current.Connection.Get<OpenDocument>(ItemId);
            if (openDocument == null)
                return OpenDocument.OpenState.CLOSED; // we expect the document is closed...

            if (openDocument.State == OpenDocument.OpenState.CLOSED)
                return OpenDocument.OpenState.CLOSED;

            var success = WorkServerInterface.WorkServerInstance.WorkServer.RemoveInactiveUsers(ItemId);
            if (!success) // no one is actively working on it....
                return OpenDocument.OpenState.CLOSED;

            return openDocument.State;
        }

        /// <summary>
        /// A binary file may hold at most one part. This method does no security check itself;
        /// CreatePart and CreateNewFile are its callers here.
        /// </summary>
        protected Part CreatePartObject(string partname, bool binary = true, Guid? id = null, int revision = 0,
            long size = 0)
        {
            if (Item.Binary && Item.Parts.Count() >= 1)
                throw new MultiplePartsInBinaryFileException();

            var newpart = new Part(Item.Id, partname);
            if (id != null)
                newpart.Id = (Guid) id;
            newpart.File_Id = ItemId;
            newpart.Revision = revision;
            newpart.Size = size;
            newpart.PartType = binary ? PartType.Binary : PartType.Text;

            StorageContext.Current.Connection.Insert(newpart);

            return newpart;
        }

        public Guid CreatePart(string partname, bool binary = true, Guid? id = null)
        {
            CheckSecurity(AccessType.Write);

            // Update filesystem
            var tempPart = CreatePartObject(partname, binary, id);

            return tempPart.Id;
        }

        /// <summary>
        /// Rejects a part whose File_Id belongs to another file before delegating to PartAction.
        /// </summary>
        protected void DeletePart(Part part)
        {
            if (part.File_Id != ItemId)
                throw new Exception("You can not delete a part from another file!");

            new PartAction(part).Delete();
        }

        /// <summary>
        /// Requires write access; a part name that is not found is a silent no-op.
        /// </summary>
        public void DeletePart(string partname)
        {
            CheckSecurity(AccessType.Write);

            var part = GetPart(partname);
            if (part == null)
                return;

            DeletePart(part);
        }

        /// <summary>
        /// Matches names exactly, case included, and returns the first match or null.
        /// </summary>
        protected Part GetPart(string partname)
        {
            // Get id
            return Item.Parts.FirstOrDefault(x => x.Name == partname);
        }

        public Guid GetPartIdByName(string partname)
        {
            CheckSecurity(AccessType.Read);

            return GetPart(partname).Id;
        }

        /// <summary>
        /// Returns false when the document has no open-document record; otherwise returns the work
        /// server's result for removing inactive users.
        /// </summary>
        public bool RemoveInactiveUsers()
        {
            var openDocument = StorageContext.Current.Connection.Get<OpenDocument>(ItemId);
            if (openDocument == null)
                return false;

            return WorkServerInterface.WorkServerInstance.WorkServer.RemoveInactiveUsers(ItemId);
        }

        /// <summary>
        /// The caller must not be banned and must own the file, and the published name must be a
        /// valid file name. Each publish uses a fresh container id, and fileid, when given,
        /// replaces this file's id in the model. A copy of the map is written to blob storage
        /// first; then the model is posted, and the service's JSONPublicMap is returned.
        /// </summary>
        public async Task<JSONPublicMap> PublishMap(PublishMapModel model, Guid? fileid = null)
        {
            var user = new UserAction(UserLogin.CurrentUser.Id);
            if (user.IsBanned())
                throw new Exception("User banned from publishing maps");

            if (UserLogin.CurrentUser.Id != Item.User_Id)
                throw new Exception("You can only publish your own maps");

            if (!StringValidator.IsValidFileName(model.Pub_Map_File_Name))
            {
                throw HttpExceptionEx.InvalidFileName();
            }

            model.Container_Id = Guid.NewGuid();
            model.UserId = UserLogin.CurrentUser.Id;
            model.Email = UserLogin.CurrentUser.Email;
            if (fileid != null)
                model.MindView_File_Id = (Guid) fileid;
            else
                model.MindView_File_Id = ItemId;

            IStorageIO bsio = new BlobStorageIO(AccountName, PrimaryKey);
            using (Stream writeStream = bsio.Write(model.Container_Id.ToString(), model.Pub_Map_File_Name,
                "application/mvdx"))
            {
                // The copy is written in beautified save mode, and the using block closes the blob
                // write stream before the service is called.
                new FileIOAction(Item).CopyToStream(writeStream, FileIOAction.MindViewSaveMode.SaveMode_Beautified); // beautified XML
            }

            try
            {
                using (var client = new HttpClient())
                {
                    var baseUri = Settings.GetSetting("PublicMapsBaseUrl");
                    client.BaseAddress = new Uri(baseUri);

                    var username = Settings.GetSetting("PublicMapsActionUsername");
                    var password = Settings.GetSetting("PublicMapsActionPassword");

                    // The Basic credential is the Base64 of the ASCII bytes of
                    // "username:password", both taken from settings.
                    var encoding = Encoding.ASCII.GetBytes(username + ":" + password);
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(encoding));

                    var serializer = new JavaScriptSerializer();
                    HttpContent content = new StringContent(serializer.Serialize(model), Encoding.UTF8,
                        "application/json");

                    client.DefaultRequestHeaders.Accept.Clear();
                    // An absolute URI is passed, so the BaseAddress set above has no effect on
                    // this request.
                    var response = await client.PostAsync(baseUri + "publicmap/publishmap", content);
                    if (response.IsSuccessStatusCode)
                    {
                        var temp = await response.Content.ReadAsStringAsync();
                        return serializer.Deserialize<JSONPublicMap>(temp);
                    }
                    // A non-success status removes the uploaded container before throwing, so no
                    // unpublished blob is left behind.
                    bsio.DeleteContainer(model.Container_Id.ToString());
                    throw new Exception("PublicMaps return wrong status code: " + response.StatusCode);
                }
            }
            catch (Exception)
            {
                // Any failure, including the status exception above, removes the container again
                // and rethrows the original exception.
                bsio.DeleteContainer(model.Container_Id.ToString());
                throw;
            }
        }

       /// <summary>
       /// Follows PublishMap's checks and upload, with no content type for the blob, but posts to
       /// the UpdatePreview action. Failures are not thrown: they are logged through ELMAH's error
       /// signal, and null is returned.
       /// </summary>
       public async Task<JSONPublicMap> UpdatePreview(PublishMapModel model, Guid? fileid = null)
        {
            var user = new UserAction(UserLogin.CurrentUser.Id);
            if (user.IsBanned())
                throw new Exception("User banned from publishing maps");

            if (UserLogin.CurrentUser.Id != Item.User_Id)
                throw new Exception("You can only publish your own maps");

            if (!StringValidator.IsValidFileName(model.Pub_Map_File_Name))
            {
                throw HttpExceptionEx.InvalidFileName();
            }

            model.Container_Id = Guid.NewGuid();
            model.UserId = UserLogin.CurrentUser.Id;
            model.Email = UserLogin.CurrentUser.Email;
            if (fileid != null)
                model.MindView_File_Id = (Guid) fileid;
            else
                model.MindView_File_Id = ItemId;

            IStorageIO bsio = new BlobStorageIO(AccountName, PrimaryKey);
            using (Stream writeStream = bsio.Write(model.Container_Id.ToString(), model.Pub_Map_File_Name, null))
            {
                new FileIOAction(Item).CopyToStream(writeStream, FileIOAction.MindViewSaveMode.SaveMode_Beautified); // beautified XML
            }

            try
            {
                using (var client = new HttpClient())
                {
                    var baseUri = Settings.GetSetting("PublicMapsBaseUrl");
                    client.BaseAddress = new Uri(baseUri);

                    var username = Settings.GetSetting("PublicMapsActionUsername");
                    var password = Settings.GetSetting("PublicMapsActionPassword");

                    var encoding = Encoding.ASCII.GetBytes(username + ":" + password);
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(encoding));

                    var serializer = new JavaScriptSerializer();
                    HttpContent content = new StringContent(serializer.Serialize(model), Encoding.UTF8,
                        "application/json");

                    client.DefaultRequestHeaders.Accept.Clear();
                    var response = await client.PostAsync(baseUri + "publicmap/UpdatePreview", content);
                    if (response.IsSuccessStatusCode)
                    {
                        var temp = await response.Content.ReadAsStringAsync();
                        return serializer.Deserialize<JSONPublicMap>(temp);
                    }
                    // A failed container cleanup on a bad status is ignored, so the status error
                    // below still gets logged.
                    try
                    {
                        bsio.DeleteContainer(model.Container_Id.ToString());
                    }
                    catch (Exception)
                    {
                        // Do nothing, we dont want to interuppt the deletion process!
                    }
                    ErrorSignal.FromCurrentContext().Raise(new Exception("PublicMaps return wrong status code: " + response.StatusCode));
                    return null;
                }
            }
            catch (Exception e)
            {
                bsio.DeleteContainer(model.Container_Id.ToString());
                ErrorSignal.FromCurrentContext().Raise(e);

                return null;
            }
        }

        /// <summary>
        /// The user id goes in the query string with an empty JSON body. A non-success status
        /// throws, which DeleteByUser and DisableByUser swallow.
        /// </summary>
        public static async Task<string> DeleteAllUsersPublicMaps(Guid userid)
        {
            using (var client = new HttpClient())
            {
                var baseUri = Settings.GetSetting("PublicMapsBaseUrl");
                client.BaseAddress = new Uri(baseUri);

                var username = Settings.GetSetting("PublicMapsActionUsername");
                var password = Settings.GetSetting("PublicMapsActionPassword");
                var encoding = Encoding.ASCII.GetBytes(username + ":" + password);
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(encoding));

                HttpContent content = new StringContent("", Encoding.UTF8, "application/json");

                client.DefaultRequestHeaders.Accept.Clear();
                var temp = baseUri + "publicmap/DeleteAllUsersMaps?userid=" + userid.ToString();
                var response = await client.PostAsync(temp, content);
                string str = "-1";

                if (response.IsSuccessStatusCode)
                {
                    str = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    throw new Exception("Unable to delete public maps");
                }
                return str;
            }
        }

        /// <summary>
        /// Unlike DeleteAllUsersPublicMaps, a non-success status returns "-1" instead of throwing.
        /// </summary>
        public static async Task<String> DeletePublicMap(int mapid)
        {
            using (var client = new HttpClient())
            {
                var baseUri = Settings.GetSetting("PublicMapsBaseUrl");
                client.BaseAddress = new Uri(baseUri);

                var username = Settings.GetSetting("PublicMapsActionUsername");
                var password = Settings.GetSetting("PublicMapsActionPassword");
                var encoding = Encoding.ASCII.GetBytes(username + ":" + password);
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(encoding));

                HttpContent content = new StringContent("", Encoding.UTF8, "application/json");

                client.DefaultRequestHeaders.Accept.Clear();
                var temp = baseUri + "publicmap/DeleteMap?mapid=" + mapid;
                var response = await client.PostAsync(temp, content);
                string str = "-1";

                if (response.IsSuccessStatusCode)
                {
                    str = await response.Content.ReadAsStringAsync();
                }
                return str;
            }
        }

        /// <summary>
        /// Posts the current user's id together with the map ids, blocking until the service
        /// answers; a failure throws from PostToPublicMaps.
        /// </summary>
        public static void DeletePublicMaps(List<int> map_ids)
        {
            var data = new DeletePublicMapsModel
            {
                User_Id = UserLogin.CurrentUser.Id,
                Map_Ids = map_ids
            };

            PostToPublicMaps("DeleteMaps", data);
        }

        /// <summary>
        /// Sent without an Authorization header. Returns null on a non-success status.
        /// </summary>
        public static async Task<JSONPublicMap> GetJSONPublicMap(int mapid)
        {
            using (var client = new HttpClient())
            {
                var baseUri = Settings.GetSetting("PublicMapsBaseUrl");
                client.BaseAddress = new Uri(baseUri);

                var serializer = new JavaScriptSerializer();
                client.DefaultRequestHeaders.Accept.Clear();
                var temp = baseUri + "publicmap/GetPublicMap?mapid=" + mapid;
                var response = await client.GetAsync(temp);
                if (response.IsSuccessStatusCode)
                {
                    var str = await response.Content.ReadAsStringAsync();
                    return serializer.Deserialize<JSONPublicMap>(str);
                }
                return null;
            }
        }

        /// <summary>
        /// Runs synchronously by blocking on .Result. It returns the response body on success and
        /// otherwise throws with the response body as the exception message.
        /// </summary>
        private static string PostToPublicMaps(string action, object data)
        {
            using (var client = new HttpClient())
            {
                // some initializes
                var serializer = new JavaScriptSerializer();
                var baseUri = Settings.GetSetting("PublicMapsBaseUrl");
                var tempuri = baseUri + "publicmap/" + action;
                client.BaseAddress = new Uri(baseUri);
                var username = Settings.GetSetting("PublicMapsActionUsername");
                var password = Settings.GetSetting("PublicMapsActionPassword");
                var encoding = Encoding.ASCII.GetBytes(username + ":" + password);
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(encoding));

                client.DefaultRequestHeaders.Accept.Clear();
                HttpContent content = new StringContent(serializer.Serialize(data), Encoding.UTF8, "application/json");

                var response = client.PostAsync(tempuri, content).Result;

                // read string result if any
                if (response.IsSuccessStatusCode)
                {
                    return response.Content.ReadAsStringAsync().Result;
                }
                throw new Exception(response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
