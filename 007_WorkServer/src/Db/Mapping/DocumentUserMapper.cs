/*
 * Maps DocumentUser to the DocumentUsers table, using Document_Id and User_Id together as the
 * assigned composite key.
 */
using DapperExtensions.Mapper;
using WorkServer.Db.Model;
using OnlineBase.Model;

namespace WorkServer.Db.Mapping
{
    class DocumentUserMapper : ClassMapper<DocumentUser>
    {
        public DocumentUserMapper()
        {
            Table("DocumentUsers");
            this.Map(x => x.Document_Id).Key(KeyType.Assigned);
            this.Map(x => x.User_Id).Key(KeyType.Assigned);
            AutoMap();
        }
    }
}
