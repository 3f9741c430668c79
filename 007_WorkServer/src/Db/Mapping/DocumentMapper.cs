/*
 * Maps Document to the Documents table with an application-assigned Id key; AutoMap fills the
 * remaining columns.
 */
using DapperExtensions.Mapper;
using WorkServer.Db.Model;

namespace WorkServer.Db.Mapping
{
    public class DocumentMapper : ClassMapper<Document>
    {
        public DocumentMapper()
        {
            Table("Documents");
            this.Map(x => x.Id).Column("Id").Key(KeyType.Assigned);
            AutoMap();
        }
    }
}
