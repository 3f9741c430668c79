/*
 * Maps WorkLock to the WorkLocks table, keyed by the assigned ObjectToLock value instead of a
 * generated id.
 */
using DapperExtensions.Mapper;
using WorkServer.Db.Model;

namespace WorkServer.Db.Mapping
{
    public class LockMapper : ClassMapper<WorkLock>
    {

        public LockMapper()
        {
            Table("WorkLocks");
            this.Map(x => x.ObjectToLock).Column("ObjectToLock").Key(KeyType.Assigned);
            AutoMap();     
        }
    }
}
