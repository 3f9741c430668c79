using LicenseBase.Db.Model;
using System;
using StorageBase.Db.Action;
using LicenseBase.Db.Action;
using System.Collections.Generic;
using StorageBase.Db.Model;

namespace StorageBase.Db.LazyLoad
{
    /// <summary>
    /// Fileclass with lazy loaded attributes
    /// </summary>
    public class FileLazyLoaded : StorageBase.Db.Model.File
    {
        /// <summary>
        /// Loaded values are cached for the life of this object and never refreshed.
        /// </summary>
        private Storage _storage;
        private DbUser _user;
        private AccessType? _access;

        //
        // Summary:
        //     constructor for ExecuteReader<T>
        public FileLazyLoaded() : base() { }

        public FileLazyLoaded(StorageBase.Db.Model.File copy) : base(copy) { }

        /// <summary>
        /// parts; load them from db on demand
        /// </summary>
        public IEnumerable<Part> Parts
        {
            get
            {
                // Not cached: every read queries the parts again.
                return StorageContext.Current.GetPartsForFile(Id);
            }
        }

        /// <summary>
        /// storage; load it on demand
        /// </summary>
        public Storage Storage
        {
            get
            {
                if (_storage == null)
                {
                    // Built through StorageAction, which resolves the location from Storage_Id.
                    _storage = new StorageAction(Storage_Id, false).Storage;
                }
                return _storage;
            }
        }

        /// <summary>
        /// user; load it on demand
        /// </summary>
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
        /// get access for CurrentUser in file-share window; load it on demand
        /// </summary>
        /// <returns></returns>
        public AccessType GetAccess()
        {
            // The first result is cached, so a later change of the current user still gets the
            // first answer.
            if (!_access.HasValue)
            {
                Guid currentUserId = UserLogin.CurrentUser.Id;
                // The owner always gets write access without a database lookup.
                if (User_Id == currentUserId)
                {
                    _access = AccessType.Write;
                }
                else
                {
                    _access = new FileAction(this).GetAccessForUser(currentUserId);
                }
            }
            return _access.Value;
        }

        /// <summary>
        /// check if file is shared for others
        /// </summary>
        /// <returns>true false</returns>
        public bool IsShared()
        {
            if (Shared.HasValue) // cached - no db request
            {
                return Shared.Value; 
            }

            // Worked out once and written back so later loads of this row skip the check.
            Shared = new FileSharingAction(this).IsShared();
            StorageContext.Current.FileUpdateShared(Id, Shared); // update in db

            return Shared.Value;
        }

        /// <summary>
        /// get user who last modified this file
        /// </summary>
        /// <returns>user name</returns>
        public string GetModifiedByUser()
        {
            if (ModifyByUser != null)   // cached - no db request
            {
                return ModifyByUser;
            }
            
            // A missing user gives an empty name, and nothing is cached or stored, so the next
            // call asks again.
            DbUser user = UserAction.Get(ModifyByUserId); // pending request

            if (user == null)
            {
                return "";
            }

            // Cached on the object and saved to the row so later reads need no user lookup.
            ModifyByUser = user.Name;
            StorageContext.Current.FileUpdateModifiedByUser(Id, ModifyByUser); // store in db

            return ModifyByUser;
        }
    }
}
