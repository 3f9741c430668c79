/*
 * Locks a WorkLock by id over the connection of WorkServerLockContext.Current, in the WorkLocks
 * table; a null duration uses DefaultLockTimeout.
 */
using System;
using StorageBase.Db;
using WorkServer.Db.Model;

namespace WorkServer.Db
{
    public class WorkDbObjectLock : ObjectLock<WorkLock>
    {
        public WorkDbObjectLock(Guid id, Guid? owner = null, TimeSpan? duration = null)
            : base(id, owner, duration ?? DefaultLockTimeout, WorkServerLockContext.Current.Connection)
        {
            Table = "WorkLocks";
        }
    }
}
