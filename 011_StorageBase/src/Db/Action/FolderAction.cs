/*
 * Handles a user's storage folders: loading, creating, naming, moving, deleting, access checks and
 * JSON conversion for the client. An instance wraps one folder, which is loaded from the database
 * by id on first use, and its instance methods work on that folder. The static methods cover work
 * that needs no loaded folder, such as creating folders, listing the current user's root items and
 * finding the recycle bin. Sharing is resolved through workspaces: a folder's Workspace_Id points
 * at the folder whose access descriptors govern it. Move and creation keep that link right with
 * FolderSharingAction.
 */
using System;
using DapperExtensions;
using StorageBase.Db.LazyLoad;
using StorageBase.Db.Model;
using System.Collections.Generic;
using LicenseBase.Db.Action;
using LicenseBase;
using LicenseBase.Security;
using OnlineBase;
using LicenseBase.Db.Model;
using static OnlineBase.Security.DBAccess;
using System.Linq;
using StorageBase.JSON;
using StorageBase.JSON.Converter;
using OnlineBase.Converter;
using System.Web;

namespace StorageBase.Db.Action
{
    public class FolderAction : ItemAction<FolderLazyLoaded, Folder>
    {
        /// <summary>
        /// Loads the folder by ItemId on first read and caches it. If no row exists the result is
        /// null, and the lookup runs again on the next read.
        /// </summary>
        protected override FolderLazyLoaded Item
        {
            get
            {
                if (_item == null)
                {
                    Folder i = Get(ItemId);
                    if (i != null) _item = new FolderLazyLoaded(i);
                }
                return _item;
            }
        }

        public FolderAction(Guid id) : base(id) { }
        public FolderAction(Folder folder) : base(new FolderLazyLoaded(folder)) { }
        public FolderAction(FolderLazyLoaded folder) : base(folder) { }
        /// <summary>
        /// Looks up the current user's folder with this name directly under parentid, where a null
        /// parentid means the root level.
        /// </summary>
        public FolderAction(string name, Guid? parentid) : base(new FolderLazyLoaded(StorageContext.Current.GetFolderByName(name, parentid, UserLogin.CurrentUser.Id)))
        {
        }

        public JSONFolder GetJsonFolder()
        {
            return (JSONFolder)JsonConverterFactory.Instance.Convert(Item);
        }

        /// <summary>
        /// A depth of 1 gives the plain conversion. Any other depth goes through FolderConverter so
        /// that child folders and files are nested in the result.
        /// </summary>
        public JSONFolder GetJsonFolder(int depth)
        {
            if(depth==1) return (JSONFolder)JsonConverterFactory.Instance.Convert(Item);
            FolderConverter fc = (FolderConverter)JsonConverterFactory.Instance.Converter(Item.GetType());
            return fc.ConvertToJsonWithChildObjects(Item, depth);
        }

        /// <summary>
        /// Checks for a clash among the current user's folders under the given parent.
        /// </summary>
        public static bool ExceptionFolderAlreadyExist(string foldername, Guid? parentid)
        {
            DbUser user = UserLogin.CurrentUser.DbUser;
            Folder exist = StorageContext.Current.GetFolderByName(foldername, parentid, user.Id);
            return exist != null;
        }
        /// <summary>
        /// Checks for a sibling with this name: the same parent and owner as the wrapped folder.
        /// </summary>
        public bool ExceptionFolderAlreadyExist(string foldername)
        {
            Folder exist = StorageContext.Current.GetFolderByName(foldername, Parent_Id, User_Id);
            return exist != null;
        }

        public static Folder Get(Guid Id)
        {
            return StorageContext.Current.Connection.Get<Folder>(Id);
        }

        /// <summary>
        /// Returns name if it is free. Otherwise it tries name followed by 1 to 999 and returns the
        /// first free one. For example, if "Maps" and "Maps1" are taken it returns "Maps2". If all
        /// 999 are taken, a new Guid is appended instead. Root folders are looked up by owner, and
        /// folders with a parent are looked up by parent alone.
        /// </summary>
        private static string GetNextFolderName(string name, Guid userid, Guid? parentid)
        {
            List<string> usedfilenames;
            if (!parentid.HasValue)
            {
                usedfilenames = StorageContext.Current.GetFoldersByNameLikeNoParent(name, userid).ToList();
            }
            else
            {
                usedfilenames = StorageContext.Current.GetFoldersByNameLike(name, parentid).ToList();
            }
            if (usedfilenames.BinarySearch(name) == -1)
            {
                return name;
            }
            for (int i = 1; i < 1000; i++)
            {
                if (usedfilenames.BinarySearch(name + i) < 0)
                {
                    return name + i;
                }
            }
            return name + Guid.NewGuid();
        }

        public IEnumerable<StorageBase.Db.Model.File> GetFiles()
        {
            return StorageContext.Current.GetChildFiles(ItemId);
        }

        /// <summary>
        /// Guid.Empty from the lookup means the user has no such folder yet. In that case a hidden
        /// root folder is created and its id is returned.
        /// </summary>
        public static Guid GetPublicMapsFolderId(Guid userid)
        {
            Guid id = StorageContext.Current.GetPublicMapsFolderId(userid);
            if (id.Equals(Guid.Empty))
            {
                id = CreateNewFolder("public maps", null, true).Id;
            }
            return id;
        }

        /// <summary>
        /// Any exception from the first attempt leads to exactly one retry under a name from
        /// GetNextFolderName. An exception from the retry propagates to the caller.
        /// </summary>
        public static JSONFolder CreateSWFolder(string name, Guid? parentid, bool Hidden=false)
        {
            try
            {
                return CreateNewFolder(name, parentid, Hidden);
            }
            catch (System.Exception)
            {
                LicenseBaseUser user = UserLogin.CurrentUser;
                return CreateNewFolder(GetNextFolderName(name, user.Id, parentid), parentid, Hidden);
            }
        }

        /// <summary>
        /// Creates a folder for the given user without checking write access on the parent, unlike
        /// CreateNewFolder. Copying the parent's Workspace_Id puts the new folder under the same
        /// sharing as its siblings.
        /// </summary>
        public static Folder CreateNewFolderForUser(Guid userid, string name, Guid? parentid, bool hidden=false)
        {
            if (!StringValidator.IsValidFileName(name))
                throw HttpExceptionEx.InvalidFileName();

            Folder f = new Folder();
            f.Parent_Id = parentid;
            f.Hidden = hidden;
            f.Name = name;
            if(parentid.HasValue)
            {
                Folder parentfolder = FolderAction.Get(parentid.Value);
                f.Workspace_Id = parentfolder.Workspace_Id;
            }
            f.User_Id = userid;

            StorageContext.Current.Connection.Insert(f);
            return f;
        }

        /// <summary>
        /// Creates a folder owned by the current user and returns its JSON form. When a parent is
        /// given, the user must have Write access to it, otherwise UpdateNotAllowed is thrown
        /// before anything is inserted.
        /// </summary>
        public static JSONFolder CreateNewFolder(string name, Guid? parentid, bool Hidden = false)
        {
            if (!StringValidator.IsValidFileName(name))
                throw HttpExceptionEx.InvalidFileName();

            LicenseBaseUser user = UserLogin.CurrentUser;

            Folder f = new Folder();
            f.Parent_Id = parentid;
            f.Hidden = Hidden;
            f.Name = name;
            if (parentid.HasValue)
            {
                Folder parentfolder = FolderAction.Get(parentid.Value);
                FolderLazyLoaded par = new FolderLazyLoaded(parentfolder);
                if (par.GetAccess() != AccessType.Write)
                    throw new UpdateNotAllowed(par);
                f.Workspace_Id = parentfolder.Workspace_Id;
            }
            f.User_Id = user.Id;

            StorageContext.Current.Connection.Insert(f);
            return new FolderAction(f).GetJsonFolder();
        }

        /// <summary>
        /// Only the owner may delete. A fresh id is created here and reused for the whole recursive
        /// delete.
        /// </summary>
        public void Delete()
        {
            LicenseBaseUser user = UserLogin.CurrentUser;

            if (Item.User_Id != user.Id)
                throw new DeleteNotAllowed(Item);

            Guid id = Guid.NewGuid();
            DeleteRecursive(id);
        }

        /// <summary>
        /// Deletes depth-first inside a lock and a transaction: child folders first, then child
        /// files, then this folder. ToList takes a snapshot so that the deletes do not change the
        /// collections being enumerated. If any step throws, Complete is never reached.
        /// </summary>
        private void DeleteRecursive(Guid id)
        {
            using (new StorageDbObjectLock(Item.User_Id, id))
            {
                using (var transScope = new StorageTransactionScope())
                {
                    foreach (var childfolder in Item.ChildFolders.ToList())
                    {
                        new FolderAction(childfolder).DeleteRecursive(id);
                    }
                    foreach (var childfile in Item.ChildFiles.ToList())
                    {
                        new FileAction(childfile).Delete(false);
                    }
                    StorageContext.Current.Connection.Delete((Folder)Item);
                    transScope.Complete();
                }
            }
        }

        /// <summary>
        /// Finds the recycle bin by the name set in SWSettings. If it is missing, it is created as
        /// a hidden root folder for that user.
        /// </summary>
        public static Folder GetRecycleBin(Guid userid)
        {
            Folder recyclebin = StorageContext.Current.GetRecycleBin(userid, SWSettings.Instance.RecycleBinName);
            if (recyclebin == null)
                recyclebin = CreateNewFolderForUser(userid, SWSettings.Instance.RecycleBinName, null, true);

            return recyclebin;
        }

        /// <summary>
        /// gethidden set to true includes hidden root files; otherwise only visible ones are
        /// returned.
        /// </summary>
        public static IList<JSONFile> GetRootFiles(bool gethidden=false)
        {
            Guid userid = UserLogin.CurrentUser.Id;
            IList<JSONFile> filelist = new List<JSONFile>();
            IEnumerable<Db.Model.File> newfilelist;
            if(gethidden)
                newfilelist = StorageContext.Current.GetRootFilesForUser(userid);
            else
                newfilelist = StorageContext.Current.GetVisibleRootFilesForUser(userid);

            foreach (var file in newfilelist)
            {
                var jsonfile = (JSONFile)JsonConverterFactory.Instance.Convert(file);
                filelist.Add(jsonfile);
            }
            return filelist;
        }

        /// <summary>
        /// Each root folder is converted with its children nested down to dept levels.
        /// </summary>
        public static IList<JSONFolder> GetRootFolders(int dept, bool gethidden = false)
        {
            IList<JSONFolder> folderlist = new List<JSONFolder>();
            Guid userid = UserLogin.CurrentUser.Id;
            IEnumerable<Folder> dbfolderlist;
            if(gethidden)
                dbfolderlist = StorageContext.Current.GetRootFoldersForUser(userid);
            else
                dbfolderlist = StorageContext.Current.GetVisibleRootFoldersForUser(userid);

            foreach (var folder in dbfolderlist)
            {
                var converter = JsonConverterFactory.Instance.Converter(folder.GetType()) as FolderConverter;
                var jsonfolder = converter.ConvertToJsonWithChildObjects(folder, dept);
                folderlist.Add(jsonfolder);
            }
            return folderlist;
        }

        /// <summary>
        /// Only the owner may move a folder, and the target parent must grant Write access. A null
        /// parentfolderid moves the folder to the root level.
        /// </summary>
        public void Move(Guid? parentfolderid)
        {
            Guid userid = UserLogin.CurrentUser.Id;
            if (Item.User_Id != userid)
                throw new UpdateNotAllowed(Item);

            Folder parent;
            if (parentfolderid.HasValue)
            {
                parent = FolderAction.Get(parentfolderid.Value);
                FolderLazyLoaded par = new FolderLazyLoaded(parent);
                if (par.GetAccess() != AccessType.Write)
                    throw new UpdateNotAllowed(Item);
                // Walks from the target up to the root. Meeting this folder on the way means the
                // target is the folder itself or one of its descendants. For example, moving A
                // into its child A/B finds A as B's parent and is refused.
                while (parent != null)
                {
                    if (parent.Id == this.Item.Id)
                        throw new UpdateNotAllowed(Item);
                    if (parent.Parent_Id != null)
                        parent = FolderAction.Get(parent.Parent_Id.Value);
                    else
                        break;
                }
                // The walk overwrote parent, so the target is loaded again to read its workspace.
                parent = FolderAction.Get(parentfolderid.Value);
                Guid? workspaceid = parent.Workspace_Id;
                Item.Parent_Id = parentfolderid;
                Item.Shared = new FolderSharingAction(Item).IsShared();
                StorageContext.Current.Connection.Update(Item, false);
                // Under a shared parent, sharing is spread again from that workspace's root so
                // that this folder and its subtree point at it. Otherwise, sharing inherited from
                // a foreign workspace is removed. A folder that is its own workspace keeps its
                // sharing.
                if (workspaceid != null)
                {
                    FolderSharingAction fsa = new FolderSharingAction(FolderAction.Get(workspaceid.Value));
                    fsa.UpdateAccessOnChildren(FolderAction.Get(workspaceid.Value));
                }
                else if ((Item.Workspace_Id != null) && (Item.Workspace_Id != Item.Id))
                    new FolderSharingAction(Item).RemoveSharinRecursive();
            }
            else
            {
                // At the root level there is no parent workspace, so sharing inherited from
                // another folder is dropped before the new parent is saved.
                if ((Item.Workspace_Id != null) && (Item.Workspace_Id != Item.Id))
                    new FolderSharingAction(Item).RemoveSharinRecursive();
                Item.Parent_Id = parentfolderid;
                Item.Shared = new FolderSharingAction(Item).IsShared();
                StorageContext.Current.Connection.Update(Item, false);
            }
        }

        /// <summary>
        /// The owner always gets Write. A folder inside another folder's workspace takes its access
        /// from that workspace root. Otherwise the result is the highest Access among the user's
        /// descriptors for this folder, which relies on AccessType being ordered. With no
        /// descriptors the result is None.
        /// </summary>
        public AccessType GetAccessForUser(Guid userid)
        {
            if (userid == Item.User_Id)
                return AccessType.Write;

            if (Item.Workspace_Id != null && Item.Workspace_Id != Item.Id)
            {
                return new FolderAction(Item.Workspace_Id.Value).GetAccessForUser(userid);
            }

            AccessType retAccess = AccessType.None;
            var accessDescriptors = StorageContext.Current.GetAccessDescriptorsForFolderAndUser(Item.Id, userid);
            foreach (var item in accessDescriptors)
            {
                if (item.Access > retAccess)
                    retAccess = item.Access;
            }
            return retAccess;
        }
    }
}
