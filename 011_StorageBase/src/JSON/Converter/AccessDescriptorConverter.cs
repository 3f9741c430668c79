/*
 * Turns an access descriptor into its JSON form. It copies the ids and the access level, then
 * fills Name and Email from the lazily loaded user, or Name from the group when no user id is set.
 */
using LicenseBase.Db.Action;
using OnlineBase.Db;
using OnlineBase.JSON;
using StorageBase.Db;
using StorageBase.Db.Model;
using StorageBase.Db.LazyLoad;
using System;

namespace StorageBase.JSON.Converter
{
    public class AccessDescriptorConverter : OnlineBase.Converter.JsonConverter<Accessdescriptor>
    {
       
        public override IJSONBase ConvertToJson(Accessdescriptor acd)
        {
            AccessdescriptorLazyLoaded acdLazyLoad = new AccessdescriptorLazyLoaded(acd);

            JSONAccessDescriptor jsonAcd = new JSONAccessDescriptor {
                UserId = acd.User_Id,
                Access = acd.Access,
                Group = acd.Group_Id.HasValue,
                WorkspaceId = acd.Workspace_Id,
                Group_Id = acd.Group_Id,
                FileId = acd.File_Id
            };

            // If a user id is set but the user cannot be loaded, both Name and Email show Unknown.
            if (acd.User_Id.HasValue)
            {
                if (acdLazyLoad.User == null)
                    jsonAcd.Name = jsonAcd.Email = "Unknown";
                else {
                    // A null user name leaves Name unset, while Email is still copied.
                    if (acdLazyLoad.User.Name != null)
                        jsonAcd.Name = acdLazyLoad.User.Name;
                    jsonAcd.Email = acdLazyLoad.User.Email;
                }
            }
            else
            {
                // Descriptors without a user id take their display name from the group.
                jsonAcd.Name = acdLazyLoad.Group.Name;
            }

            return jsonAcd;
        }
    }
}
