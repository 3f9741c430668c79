/*
 * Maps DocumentPart to the DocumentParts table; Id is an assigned key, which the DocumentPart
 * constructor fills with Guid.NewGuid.
 */
using DapperExtensions.Mapper;
using WorkServer.Db.Model;

namespace WorkServer.Db.Mapping
{
    public class DocumentPartMapper : ClassMapper<DocumentPart>
    {
        public DocumentPartMapper()
        {
            Table("DocumentParts");
            this.Map(x => x.Id).Column("Id").Key(KeyType.Assigned);
            AutoMap();
        }
    }
}
