using DapperExtensions.Mapper;
using StorageBase.Db.Model;

namespace StorageBase.Db.Mapping
{
    /// <summary>
    /// One row per locked object, keyed by the object's id.
    /// </summary>
    public class LockMapper : ClassMapper<Lock>
    {
        public LockMapper()
        {
            Table("Locks");
            Map(x => x.ObjectToLock).Key(KeyType.Assigned);
            AutoMap();
        }
    }

    /// <summary>
    /// One row per open file, keyed by the file's id.
    /// </summary>
    public class OpenDocumentMapper : ClassMapper<OpenDocument>
    {
        public OpenDocumentMapper()
        {
            Table("OpenDocuments");
            Map(x => x.File_Id).Key(KeyType.Assigned);
            AutoMap();
        }
    }

    /// <summary>
    /// One row per user in a group.
    /// </summary>
    public class GroupUserMapper : ClassMapper<GroupUser>
    {
        public GroupUserMapper()
        {
            Table("GroupUsers");
            Map(x => x.Group_Id).Key(KeyType.Assigned);
            Map(x => x.User_Id).Key(KeyType.Assigned);
            AutoMap();
        }
    }
}
