/*
 * DapperExtensions maps tie the user, external login and invite models to the Users,
 * ExternalLogins and InviteToCustomer tables, each mapping Id as key before AutoMap maps the other
 * properties by name.
 */
using DapperExtensions.Mapper;
using LicenseBase.Db.Model;

namespace LicenseBase.Db.Mapping
{
    public class DbUserMapper : ClassMapper<DbUser>
    {
        public DbUserMapper()
        {
            Table("Users");
            // Assigned: the caller supplies Id, and DbUser's constructor already gives each new
            // user a fresh Guid.
            Map(x => x.Id).Column("Id").Key(KeyType.Assigned);
            AutoMap();
        }
    }

    public class ExternalLoginEntryMapper : ClassMapper<ExternalLoginEntry>
    {
        public ExternalLoginEntryMapper()
        {
            Table("ExternalLogins");
            Map(x => x.Id).Column("Id").Key(KeyType.Guid);
            AutoMap();
        }
    }

    public class InviteToCustomerMapper : ClassMapper<InviteToCustomerModel>
    {
        public InviteToCustomerMapper()
        {
            Table("InviteToCustomer");
            Map(x => x.Id).Column("Id").Key(KeyType.Assigned);
            AutoMap();
        }
    }
}
