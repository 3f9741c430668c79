/*
 * Maps UserSetting onto the UserSettings table through DapperExtensions.
 */
using System;
using DapperExtensions.Mapper;
using LicenseBase.Db.Model;

namespace LicenseBase.Db.Mapping
{
    class UserSettingMapper : ClassMapper<UserSetting>
    {
        public UserSettingMapper()
        {
            Table("UserSettings");
            // Id is inherited from Property; AutoMap maps Type, Value and UserId.
            Map(x => x.Id).Column("Id").Key(KeyType.Guid);
            AutoMap();
        }
    }
}
