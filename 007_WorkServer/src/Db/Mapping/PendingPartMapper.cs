/*
 * Maps PendingPart to the PendingParts table, with Document_Id and Part_Id as the composite
 * assigned key.
 */
using DapperExtensions.Mapper;
using WorkServer.Db.Model;

namespace WorkServer.Db.Mapping
{
    public class PendingPartMapper : ClassMapper<PendingPart>
    {
        public PendingPartMapper()
        {
            Table("PendingParts");
            this.Map(x => x.Document_Id).Column("Document_Id").Key(KeyType.Assigned);
            this.Map(x => x.Part_Id).Column("Part_Id").Key(KeyType.Assigned);
            this.Map(x => x.User_Id).Column("User_Id").Key(KeyType.NotAKey);
            this.Map(x => x.BlobName).Column("BlobName").Key(KeyType.NotAKey);
            // No AutoMap call follows, so only these five explicitly listed properties are mapped,
            // which is every property PendingPart has.
            this.Map(x => x.Revision).Column("Revision").Key(KeyType.NotAKey);
        }
    }
}
