/*
 * Maps SSO_Login onto the SSO_Login table with a Guid Id key; AutoMap adds the remaining
 * properties.
 */
using DapperExtensions.Mapper;
using LicenseBase.Db.Model;

namespace LicenseBase.Db.Mapping
{
    public class SSO_LoginMapper : ClassMapper<SSO_Login>
    {
        public SSO_LoginMapper()
        {
            Table("SSO_Login");
            Map(x => x.Id).Column("Id").Key(KeyType.Guid);
            AutoMap();
        }
    }
}
