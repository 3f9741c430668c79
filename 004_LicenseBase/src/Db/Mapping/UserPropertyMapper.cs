/*
 * Maps UserProperty to the UserProperties table for DapperExtensions, with Id as a Guid key and
 * all other properties auto-mapped.
 */
using LicenseBase.Db.Model;
using DapperExtensions.Mapper;

namespace LicenseBase.Db.Mapping
{
    class UserPropertyMapper : ClassMapper<UserProperty>
    {
        public UserPropertyMapper()
        {
            Table("UserProperties");
            Map(x => x.Id).Column("Id").Key(KeyType.Guid);
            AutoMap();
        }
    }
}
