/*
 * Adds nothing to Lock; LockMapper binds this type to the WorkLocks table.
 */
using StorageBase.Db.Model;

namespace WorkServer.Db.Model
{    
    public class WorkLock : Lock
    {
    }
}
