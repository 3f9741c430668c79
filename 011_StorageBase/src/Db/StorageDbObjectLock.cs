/*
 * Specializes the generic object lock for the Lock model, the Locks table and the current thread's
 * lock connection.
 */
using OnlineBase.Db;
using StorageBase.Db.Model;
using System;

namespace StorageBase.Db {
    public class StorageDbObjectLock:ObjectLock<Lock> {
        public StorageDbObjectLock(Guid id, Guid? owner =default(Guid?), TimeSpan? duration = null) : base(id, owner, duration.HasValue?duration.Value:DefaultLockTimeout, StorageLockContext.Current.Connection) {
            // This is set after the base constructor has already taken the lock; only Unlock reads
            // Table.
            this.Table = "Locks";
        }
    }
}
