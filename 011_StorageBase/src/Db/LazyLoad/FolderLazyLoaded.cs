using System;
using System.Collections.Generic;
using StorageBase.Db.Action;
using StorageBase.Db.Model;
using LicenseBase.Db.Model;
using LicenseBase.Db.Action;

namespace StorageBase.Db.LazyLoad
{
    /// <summary>
    /// Folder with children, workspace, owner and access loaded from the database on demand.
    /// </summary>
    public class FolderLazyLoaded : StorageBase.Db.Model.Folder
    {
        private DbUser _user;
        private AccessType? _access;
        private Guid? _accessUserId;

        //
        // Summary:
        //     constructor for ExecuteReader<T>
        public FolderLazyLoaded() : base() { }

        public FolderLazyLoaded(StorageBase.Db.Model.Folder copy) : base(copy) { }

        /// <summary>
        /// Not cached: each read queries the children again.
        /// </summary>
        public IEnumerable<StorageBase.Db.Model.File> ChildFiles
        {
            get
            {
                return StorageContext.Current.GetChildFiles(Id);
            }
        }

        public IEnumerable<StorageBase.Db.Model.Folder> ChildFolders
        {
            get
            {
                return StorageContext.Current.GetChildFolders(Id);
            }
        }

        /// <summary>
        /// Not cached: fetched again on every read; null when the folder has no workspace.
        /// </summary>
        public StorageBase.Db.Model.Folder Workspace
        {
            get
            {
                if (Workspace_Id == null)
                {
                    return null;
                }

                return FolderAction.Get(Workspace_Id.Value);
            }
        }

        public DbUser User
        {
            get
            {
                if (_user == null)
                {
                    _user = UserAction.Get(User_Id);
                }
                return _user;
            }
        }

        /// <summary>
        /// get access for user in folder share window; load it on demand
        /// </summary>
        /// <param name="userid">userid for access; null for CurrentUserId</param>
        /// <returns></returns>
        public AccessType GetAccess(Guid? userid = null)
        {
            // The result is cached for the last user asked; a call for another userid loads it
            // again.
            if (!userid.HasValue)
            {
                userid = UserLogin.CurrentUser.Id;
            }
            if (!_access.HasValue || _accessUserId != userid)
            {
                _accessUserId = userid;
                // The owner always gets write access without a database lookup.
                if (User_Id == userid) // the owner has write access
                {
                    _access = AccessType.Write;
                }
                else
                {
                    _access = new FolderAction(this).GetAccessForUser(userid.Value);
                }
            }
            return _access.Value;
        }

        /// <summary>
        /// check if folder is shared for others
        /// </summary>
        /// <returns>true false</returns>
        public bool IsShared()
        {
            if (Shared.HasValue) // cached - no db request
            {
                return Shared.Value;
            }

            // Worked out once and written back so later loads of this row skip the check.
            Shared = new FolderSharingAction(this).IsShared(); // check right symbol in login tree
            StorageContext.Current.FolderUpdateShared(Id, Shared); // update in db 

            return Shared.Value;
        }
    }
}
