/*
 * Manages sharing for one file through access descriptors held by StorageContext, keeping the
 * file's shared flag and the work server's document users in step. A file inside a workspace
 * defers to the workspace folder: it always counts as shared and reports the folder's user access.
 * Each change to the descriptors is followed by a recomputed shared flag and ClearDocumentUsers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using System.Transactions;
using ICSharpCode.SharpZipLib.Zip;
using DapperExtensions;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using StorageBase.Db.LazyLoad;
using StorageBase.Db.Model;
using StorageBase.JSON;
using OnlineBase.Security;
using static OnlineBase.Security.DBAccess;
using StorageBase.WorkServerInterface;

namespace StorageBase.Db.Action
{
	public class FileSharingAction : ItemSharingAction<File, File>
	{
		protected override File Item {
			get {
				// Loaded from the connection on first access and cached in _item.
				if (_item == null)
					_item = _item = DapperExtensions.DapperExtensions.Get<Db.Model.File>(StorageContext.Current.Connection, ItemId);
				return _item;
			}
		}

		public FileSharingAction(Guid id)
			: base(id)
		{
		}

		public FileSharingAction(File file)
			: base(file)
		{
			
		}
		/// <summary>
		/// The user's access descriptors are deleted; then each item that was shared with the user and
		/// has no access left has its shared flag cleared, a workspace with its whole folder tree.
		/// </summary>
		public static void DeleteAllSharingByUser(Guid userid)
		{
			// The shared items are read before the descriptors are deleted, since afterwards the
			// query would no longer return them.
			var accesses = StorageContext.Current.GetSharedWithUser(userid).ToList();
			StorageContext.Current.DeleteAccessDescriptorsForUser(userid);
			foreach (var access in accesses) {
				if (access.File_Id.HasValue) {
					if (!StorageContext.Current.GetAccessDescriptorsForFile(access.File_Id.Value).Any())
						StorageContext.Current.FileUpdateShared(access.File_Id.Value, null);
				} else if (access.Workspace_Id.HasValue) {
					if (!new FolderSharingAction(access.Workspace_Id.Value).GetAccessDescriptors().Any()) {
						ClearSharingOnFolder(new FolderLazyLoaded(FolderAction.Get(access.Workspace_Id.Value)));
						StorageContext.Current.FileUpdateShared(access.Workspace_Id.Value, null);
					}
				}
			}
		}
		/// <summary>
		/// Recurses depth first: the folder's flag, then each subfolder's whole tree, then the
		/// folder's own files.
		/// </summary>
		private static void ClearSharingOnFolder(FolderLazyLoaded folder)
		{
			StorageContext.Current.FolderUpdateShared(folder.Id, null);
			foreach (var subfolder in folder.ChildFolders) {
                ClearSharingOnFolder(new FolderLazyLoaded(subfolder));
            }
			foreach (var file in folder.ChildFiles) {
				StorageContext.Current.FileUpdateShared(file.Id, null);
			}
		}

		#region Implementation of ISharingAction
		public override IEnumerable<Accessdescriptor> GetAccessDescriptors()
		{
			return StorageContext.Current.GetAccessDescriptorsForFile(ItemId);
		}

		public List<JSONAccessDescriptor> GetUserAccess()
		{
			if ( !Item.Workspace_Id.HasValue ) {
				return base.GetUserAccess();
			} else {
				return new FolderSharingAction(Item.Workspace_Id.Value).GetUserAccess();
			}
		}

		protected override void SetWorkspace(Guid? workspaceid)
		{

		}

		public bool IsShared()
		{
			if (Item.Workspace_Id.HasValue) {
				return true;
			}
			return StorageContext.Current.GetAccessDescriptorsForFile(ItemId).Any();
		}

		public override void RemoveUserAccess(Guid userId)
		{
			base.RemoveUserAccess(userId);
			// After the base removal, document users are cleared on the work server and the shared
			// flag is recomputed from IsShared.
			WorkServerInstance.WorkServer.ClearDocumentUsers(Item.Id);
			StorageContext.Current.FileUpdateShared(Item.Id, IsShared());
		}

		public override void RemoveGroupAccess(Guid groupid)
		{
			base.RemoveGroupAccess(groupid);
			WorkServerInstance.WorkServer.ClearDocumentUsers(Item.Id);
			StorageContext.Current.FileUpdateShared(Item.Id, IsShared());
		}

		public override void SetSharing(List<JSONAccessDescriptor> accesses, bool mvo = false, string language = "")
		{
			// Only the file's owner may change sharing; a missing file or no logged-in user is
			// refused the same way.
			if(Item == null || UserLogin.CurrentUser == null || UserLogin.CurrentUser.Id != Item.User_Id) {
				throw new ShareNotAllowed((ISecurityEnabled)Item);
			}
            using (StorageTransactionScope trans = new StorageTransactionScope())
			{
				// Deleting first makes the new list replace the old one instead of merging with
				// it; an empty list unshares the file.
				StorageContext.Current.DeleteAccessDescriptorsForFile(ItemId);
				base.SetSharing(accesses, mvo, language);
				StorageContext.Current.FileUpdateShared(Item.Id, accesses.Count > 0);
				trans.Complete();
			}
			// Runs only after the transaction has completed, so users are cleared once the new
			// descriptors are stored.
			WorkServerInstance.WorkServer.ClearDocumentUsers(Item.Id);
		}
		#endregion

		public static void RemoveSharingFromUser(Guid sharingUserId)
		{
			// Unlike the other removals, no shared flag or work server state is updated here.
			var userId = UserLogin.CurrentUser.Id;
			StorageContext.Current.DeleteAccessDescriptorsByUserForUser(userId, sharingUserId);
		}

	}
}
