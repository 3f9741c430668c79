/*
 * Builds JSON views of folders. ConvertToJson fills one folder's fields, owner name, sharing state
 * and the current user's access. ConvertToJsonWithChildObjects adds child files through the shared
 * converter factory and adds child folders recursively up to a depth limit.
 */
using OnlineBase.Converter;
using OnlineBase.Db;
using StorageBase.Db;
using StorageBase.Db.LazyLoad;
using StorageBase.Db.Model;
using OnlineBase.JSON;

namespace StorageBase.JSON.Converter
{
    public class FolderConverter : OnlineBase.Converter.JsonConverter<Folder>
    {
        public override IJSONBase ConvertToJson(Folder folder)
        {
            FolderLazyLoaded folderLazyLoad = new FolderLazyLoaded(folder);
            JSONFolder jsonFolder = new JSONFolder
            {
                Id = folder.Id,
                Name = folder.Name,
                ParentId = folder.Parent_Id,
                UserId = folder.User_Id,
                Workspace_Id = folderLazyLoad.Workspace_Id
            };

            if (LicenseBase.Db.Action.UserLogin.CurrentUser.Id == folder.User_Id)
            {
                jsonFolder.OwnerName = LicenseBase.Db.Action.UserLogin.CurrentUser.Name;
            }
            else
            {
                jsonFolder.OwnerName = folderLazyLoad.User.Name;
            }
            // Null or one-character owner names give way to the owner's email, as for files.
            if (jsonFolder.OwnerName == null || jsonFolder.OwnerName.Length < 2)
            {
                jsonFolder.OwnerName = folderLazyLoad.User.Email;
            }
            jsonFolder.Shared = folderLazyLoad.IsShared();
            jsonFolder.Access = new StorageBase.Db.Action.FolderAction(folder).GetAccessForUser(LicenseBase.Db.Action.UserLogin.CurrentUser.Id);
            return jsonFolder;
        }

        /// <summary>
        /// recursiveDept counts further folder levels. This folder's files are always added, but
        /// subfolders only when the value is above zero. Example: 1 includes the child folders and
        /// their files but not the grandchildren; 0 or less gives files only.
        /// </summary>
        public JSONFolder ConvertToJsonWithChildObjects(Folder folder, int recursiveDept)
        {
           
            FolderLazyLoaded folderLazyLoad = new FolderLazyLoaded(folder);
            // Reuses the single-folder conversion, then adds the children loaded through a second
            // lazy loader.
            JSONFolder jsonFolder = (JSONFolder)ConvertToJson(folder);

            foreach (File newFile in folderLazyLoad.ChildFiles)
            {
                // Goes through the shared factory instance, so whichever converter is registered
                // there for File is used.
                JSONFile vFile = (JSONFile)JsonConverterFactory.Instance.Convert(newFile);
                jsonFolder.ChildFiles.Add(vFile);
            }

            if (recursiveDept > 0)
            {
                foreach (Folder newFolder in folderLazyLoad.ChildFolders)
                {
                    JSONFolder vFolder = ConvertToJsonWithChildObjects(newFolder, recursiveDept - 1);
                    jsonFolder.ChildFolders.Add(vFolder);
                }

            }
            return jsonFolder;
        }
    }
}
