/*
 * Maps DeleteSelfId onto the DeleteSelfIds table through DapperExtensions.
 */
using DapperExtensions.Mapper;
using LicenseBase.Db.Model;

namespace LicenseBase.Db.Mapping
{
    public class DeleteSelfIdMapper : ClassMapper<DeleteSelfId>
    {
        public DeleteSelfIdMapper()
        {
            Table("DeleteSelfIds");
            // A Guid key lets DapperExtensions supply the Id on insert, and the model sets none
            // itself.
            Map(x => x.Id).Column("Id").Key(KeyType.Guid);
            AutoMap();
        }
    }
}
