using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using StorageBase.Db.Action;
using StorageBase.Db.Model;
using System;

namespace StorageBase.Db.LazyLoad
{
    /// <summary>
    /// Access right whose user, workspace, file and group are fetched on first access and then
    /// kept.
    /// </summary>
    public class AccessdescriptorLazyLoaded : Accessdescriptor
    {
        private DbUser _user;
        private Folder _workspace;
        private File _file;
        private Group _group;

        public AccessdescriptorLazyLoaded()
            : base()
        {
        }

        public AccessdescriptorLazyLoaded(StorageBase.Db.Model.Accessdescriptor copy)
            : base(copy)
        {
        }

        public override Guid? Workspace_Id
        {
            get
            {
                return base.Workspace_Id;
            }
            // Changing the id drops the cached folder so the next read fetches the new one.
            set
            {
                base.Workspace_Id = value;
                _workspace = null;
            }
        }

        /// <summary>
        /// load user on demand and get it
        /// </summary>
        public DbUser User
        {
            get
            {
                // User_Id must have a value here, otherwise Value throws.
                if (_user == null) // in case of only user_id (no dbuser) it will be fetched here
                {
                    _user = UserAction.Get(User_Id.Value);
                }
                return _user;
            }
        }

        /// <summary>
        /// load workspace on demand and get it 
        /// </summary>
        public Folder Workspace
        {
            get
            {
                // Without a workspace id this stays null, so Owner falls through to the file.
                if (_workspace == null && Workspace_Id.HasValue) // in case of only workspace_id (no folder) it will be fetched here
                {
                    _workspace = FolderAction.Get(Workspace_Id.Value);
                }
                return _workspace;
            }
        }

        /// <summary>
        /// load file on demand and get it 
        /// </summary>
        public File File
        {
            get
            {
                // File_Id must have a value here; the result is wrapped so its own members load
                // lazily too.
                if (_file == null) // in case of only file_id (no file) it will be fetched here
                {
                    _file = new FileLazyLoaded(FileAction.Get(File_Id.Value));
                }
                return _file;
            }
        }

        /// <summary>
        /// load group on demand and get it
        /// </summary>
        public Group Group
        {
            get
            {
                // Group_Id must have a value here, otherwise Value throws.
                if (_group == null)
                {
                    _group = GroupAction.Get(Group_Id.Value);
                }
                return _group;
            }
        }

        /// <summary>
        /// get owner (folder or file)
        /// </summary>
        public Item Owner
        {
            get
            {                
                // A workspace takes precedence over a file when both ids are set.
                if (Workspace != null)
                {
                    return Workspace;
                }
                else
                {
                    return File;
                }                
            }
            // Anything that is not a Folder is treated as a File; a null value throws.
            set
            {
                if (value is Folder)
                {
                    Workspace_Id = (value as Folder).Id;
                }
                else
                {
                    // Changing File_Id drops the cached file so the next read fetches the new one.
                    File_Id = (value as File).Id;
                    _file = null;
                }
            }
        }
    }
}
