/*
 * Manages the sharing of one folder. A folder with its own access descriptors is a workspace, and
 * its descendants point to it through Workspace_Id. When a workspace is formed, each descendant's
 * own sharing is removed and the link is set, recursing down the tree. When sharing is removed,
 * the links and Shared flags are cleared the same way. Removing a user or group first clears the
 * users of open documents in the workspace on the work server.
 */
using StorageBase.Db.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using StorageBase.Db.LazyLoad;
using LicenseBase.Db.Action;
using OnlineBase.Converter;
using StorageBase.JSON;
using StorageBase.WorkServerInterface;
using DapperExtensions;

namespace StorageBase.Db.Action
{
    public class FolderSharingAction : ItemSharingAction<FolderLazyLoaded, Model.Folder>
    {
        protected override FolderLazyLoaded Item
        {
            get
            {
                if (_item == null)
                    _item = new FolderLazyLoaded(FolderAction.Get(ItemId));
                return _item;
            }
        }

        public FolderSharingAction(Guid id) : base(id) { }
        public FolderSharingAction(Model.Folder folder) : base(new FolderLazyLoaded(folder)) { }
        public FolderSharingAction(FolderLazyLoaded folder) : base(folder) { }

        public override IEnumerable<Model.Accessdescriptor> GetAccessDescriptors()
        {
            return StorageContext.Current.GetAccessDescriptorsForFolder(ItemId);
        }

        /// <summary>
        /// Any access descriptor on this folder makes it a workspace.
        /// </summary>
        public bool IsWorkspace()
        {
            return GetAccessDescriptors().Count() > 0;
        }

        /// <summary>
        /// On the first grant, descendants are linked to this folder before the descriptor is
        /// added. When access is set to None, NoAccessCheck detaches the subtree if no descriptors
        /// remain.
        /// </summary>
        public override void SetGroupAccess(Guid groupid, AccessType access)
        {
            if (!IsWorkspace())
            {
                UpdateAccessOnChildren(Item);
            }
            base.SetGroupAccess(groupid, access);
            if (access == AccessType.None)
            {
                NoAccessCheck();
            }
        }

        public override void SetUserAccess(Guid userId, AccessType access)
        {
            if (!IsWorkspace())
            {
                UpdateAccessOnChildren(Item);
            }
            base.SetUserAccess(userId, access);
            if (access == AccessType.None)
            {
                NoAccessCheck();
            }
        }

        /// <summary>
        /// Removes this folder's own sharing and its workspace link, saves it, and then clears
        /// every descendant.
        /// </summary>
        public void RemoveSharinRecursive()
        {
            new FolderSharingAction(Item).RemoveAllSharing();
            Item.Workspace_Id = null;
            StorageContext.Current.Connection.Update(Item, false);
            OnSharingRemoved();
        }

        protected override void SetWorkspace(Guid? workspaceid)
        {
            Item.Workspace_Id = workspaceid;
            StorageContext.Current.Connection.Update(Item, false);
        }

        /// <summary>
        /// Depth-first: each child folder clears its own subtree before its own descriptors,
        /// workspace link and Shared flag are cleared and saved. Files are cleared after folders.
        /// </summary>
        public void OnSharingRemoved()
        {
            foreach (Folder childfolder in Item.ChildFolders)
            {
                FolderSharingAction fsa = new FolderSharingAction(childfolder);
                fsa.OnSharingRemoved();
                fsa.RemoveAllSharing();
                childfolder.Workspace_Id = null;
                childfolder.Shared = null;
                StorageContext.Current.Connection.Update(childfolder, false);
            }
            foreach (Db.Model.File cf in Item.ChildFiles)
            {
                new FileSharingAction(cf).RemoveAllSharing();
                cf.Workspace_Id = null;
                cf.Shared = null;
                StorageContext.Current.Connection.Update(cf, false);
            }
        }

        /// <summary>
        /// Without an argument it uses this folder's own workspace. The same workspace is passed
        /// down the recursion so that every descendant points to one root rather than to its direct
        /// parent. Each descendant loses its own descriptors and its Shared flag.
        /// </summary>
        public void UpdateAccessOnChildren(Folder workspace = null)
        {
            if (workspace == null)
                workspace = Item.Workspace;
            foreach (Folder childfolder in Item.ChildFolders)
            {
                FolderSharingAction fsa = new FolderSharingAction(childfolder);
                fsa.UpdateAccessOnChildren(workspace);
                fsa.RemoveAllSharing();
                childfolder.Workspace_Id = workspace.Id;
                childfolder.Shared = null;
                StorageContext.Current.Connection.Update(childfolder, false);
            }

            foreach (Db.Model.File cf in Item.ChildFiles)
            {
                new FileSharingAction(cf).RemoveAllSharing();
                cf.Workspace_Id = workspace.Id;
                cf.Shared=null;
                StorageContext.Current.Connection.Update(cf, false);
            }
        }

        /// <summary>
        /// Does nothing while this folder still has descriptors. Otherwise child files are
        /// detached, and each child folder is detached and then checked itself. A child that has
        /// its own descriptors stops the recursion below it.
        /// </summary>
        protected void NoAccessCheck()
        {
            if (IsWorkspace())
                return;

            FolderLazyLoaded f = new FolderLazyLoaded((Folder)Item);
            foreach (Db.Model.File ff in f.ChildFiles)
            {
                ff.Workspace_Id = null;
                ff.Shared = null;
                StorageContext.Current.Connection.Update(ff, false);
            }
            foreach (Db.Model.Folder ff in f.ChildFolders)
            {
                // Child folders are detached and saved, then checked recursively.
                ff.Workspace_Id = null;
                ff.Shared = null;
                StorageContext.Current.Connection.Update(ff, false);
                new FolderSharingAction(ff).NoAccessCheck();
            }
        }

        public static IList<JSONAccessDescriptor> GetSharedWithMe()
        {
            IList<JSONAccessDescriptor> retvar = new List<JSONAccessDescriptor>();
            foreach (var item in StorageContext.Current.GetSharedWithUser(UserLogin.CurrentUser.Id))
            {
                JSONAccessDescriptor sjitem = (JSONAccessDescriptor)JsonConverterFactory.Instance.Convert(item);
                retvar.Add(sjitem);
            }
            return retvar;
        }

        public static IEnumerable<Model.Accessdescriptor> GetSharedWithMeSimple()
        {
            return StorageContext.Current.GetSharedWithUserOnly(UserLogin.CurrentUser.Id);
        }

        /// <summary>
        /// Document users are cleared before the access is removed.
        /// </summary>
        public override void RemoveUserAccess(Guid userId)
        {
            ClearDocumentUsersOnDocumentBelow();
            base.RemoveUserAccess(userId);
        }

        public override void RemoveGroupAccess(Guid groupid)
        {
            ClearDocumentUsersOnDocumentBelow();
            base.RemoveGroupAccess(groupid);
        }

        /// <summary>
        /// Without a workspace link there are no shared open documents, so nothing is sent to the
        /// work server.
        /// </summary>
        private void ClearDocumentUsersOnDocumentBelow()
        {
            if (Item.Workspace_Id == null)
                return;

            foreach (var jd in StorageContext.Current.GetAllOpenDocumentsInWorkspace(Item.Workspace_Id.Value))
            {
                WorkServerInstance.WorkServer.ClearDocumentUsers(jd.File_Id);
            }
        }

        /// <summary>
        /// Replaces the sharing wholesale. Old descriptors and the Shared flag are deleted,
        /// descendants are detached, and then the base class applies the new list.
        /// </summary>
        public override void SetSharing(List<JSONAccessDescriptor> accesses, bool mvo = false, string language = "")
        {
            StorageContext.Current.DeleteAccessDescriptorsForFolder(ItemId);
            StorageContext.Current.FolderUpdateShared(ItemId, null);
            OnSharingRemoved(); 
            base.SetSharing(accesses, mvo, language);
        }

        /// <summary>
        /// Updates the Shared flags on the user's folders first and then on the user's files.
        /// </summary>
        public static void UpdateSharedFlagOnUserItems(Guid userId)
        {
            StorageContext.Current.UserFoldersUpdateShared(userId);
            StorageContext.Current.UserFilesUpdateShared(userId);
        }

        public static void UpdateAccessOnUsersItems(Guid userId)
        {
            StorageContext.Current.UserUpdateAccessOnSharedForUser(userId);     
        }
    }
}
