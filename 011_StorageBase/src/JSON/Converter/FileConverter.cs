/*
 * Builds the JSON view of a file record. It copies the stored fields, then adds the owner's
 * display name, the last modifier, the sharing state, the current user's access and the modify
 * time as Unix milliseconds.
 */
using OnlineBase.Db;
using StorageBase.Db;
using StorageBase.Db.LazyLoad;
using StorageBase.Db.Model;
using System;
using OnlineBase.JSON;

namespace StorageBase.JSON.Converter
{
    public class FileConverter : OnlineBase.Converter.JsonConverter<File>
    {
        private const long DateTimeTicksFromUnixEpoch = 621355968000000000L;
                
        public override IJSONBase ConvertToJson(File file)
        {
            FileLazyLoaded fileLazyLoad = new FileLazyLoaded(file);
            JSONFile jsonFile = new JSONFile
            {
                Id = file.Id,
                Name = file.Name,
                ParentId = file.Parent_Id,
                UserId = file.User_Id,
                Size = file.Size,
                Hidden = file.Hidden,
                Disabled = file.Disabled,
                Workspace_Id = file.Workspace_Id
            };
            // When the current user owns the file, their own name is used instead of the lazily
            // loaded owner.
            if (LicenseBase.Db.Action.UserLogin.CurrentUser.Id == file.User_Id)
            {
                jsonFile.OwnerName = LicenseBase.Db.Action.UserLogin.CurrentUser.Name;
            }
            else
            {
                jsonFile.OwnerName = fileLazyLoad.User.Name;
            }
            // A null or one-character name is replaced by the owner's email, which is loaded
            // lazily even when the current user is the owner.
            if (jsonFile.OwnerName == null || jsonFile.OwnerName.Length < 2)
            {
                jsonFile.OwnerName = fileLazyLoad.User.Email;
            }

            jsonFile.LastModifiedName = fileLazyLoad.GetModifiedByUser();
            jsonFile.LastModifiedMili = ConvertDateTimeToMili(file.ModifyDate);
            jsonFile.Shared = fileLazyLoad.IsShared();
            jsonFile.Access = new StorageBase.Db.Action.FileAction(file).GetAccessForUser(LicenseBase.Db.Action.UserLogin.CurrentUser.Id);
            jsonFile.CreateDate = file.CreateDate;
            return jsonFile;
        }

        public long ConvertDateTimeToMili(DateTime time)
        {
            // Ticks minus the Unix epoch's ticks, divided by 10,000 ticks per millisecond with
            // truncation. Example: 25,000 ticks past the epoch gives 2, and earlier times give
            // negative values; DateTime Kind is ignored.
            return (time.Ticks - DateTimeTicksFromUnixEpoch) / TimeSpan.TicksPerMillisecond;
        }
    }
}
