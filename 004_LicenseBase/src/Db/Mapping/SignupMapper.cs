/*
 * Maps the two signup models, SignupEntry and SignupUser, onto their own tables, each keyed by a
 * Guid Id.
 */
using DapperExtensions.Mapper;
using LicenseBase.Db.Model;

namespace LicenseBase.Db.Mapping
{
    public class SignupEntryMapper : ClassMapper<SignupEntry>
    {
        public SignupEntryMapper()
        {
            Table("SignupEntries");
            // AutoMap runs after the key mapping, so it keeps the explicit Id key.
            Map(x => x.Id).Column("Id").Key(KeyType.Guid);
            AutoMap();
        }
    }

    /// <summary>
    /// SignupEntry.SignupUserId refers to this table's Id.
    /// </summary>
    public class SignupUserMapper : ClassMapper<SignupUser>
    {
        public SignupUserMapper()
        {
            Table("SignupUsers");
            Map(x => x.Id).Column("Id").Key(KeyType.Guid);
            AutoMap();
        }
    }

}
