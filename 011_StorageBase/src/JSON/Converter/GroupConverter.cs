/*
 * Converts a group into JSON with its id, its name and the ids of its members, loaded lazily.
 */
using System;
using OnlineBase.Db;
using StorageBase.Db;
using StorageBase.Db.LazyLoad;
using StorageBase.Db.Model;
using OnlineBase.JSON;

namespace StorageBase.JSON.Converter
{
    class GroupConverter : OnlineBase.Converter.JsonConverter<Group>
    {
        public override IJSONBase ConvertToJson(Group group)
        {
            GroupLazyLoaded groupLazyLoad = new GroupLazyLoaded(group);
            JSONGroup jsonGroup = new JSONGroup
            {
                Id = group.Id,
                Name = group.Name,
            };
            // Appends to the list that the JSONGroup constructor creates, in the order the loader
            // returns the users.
            foreach (LicenseBase.Db.Model.DbUser user in groupLazyLoad.Users)
            {
                jsonGroup.UserIds.Add(user.Id);
            }

            return jsonGroup;
        }
    }
}
