/*
 * Supplies a per-thread database context for storage locks, built from the StorageConnection
 * connection string name.
 */
using System;
using DapperExtensions;
using OnlineBase.Db;
using StorageBase.Db.Model;

namespace StorageBase.Db
{
    public class StorageLockContext : DatabaseBase<StorageLockContext>
    {
        public static string ConnectionStringName = "name=StorageConnection";

        /// <summary>
        /// Each thread has its own value of this field, starting as null on every thread.
        /// </summary>
        [ThreadStatic]
        private static StorageLockContext _current;

        /// <summary>
        /// Passes a key, this thread's field and a factory that builds a context from
        /// ConnectionStringName.
        /// </summary>
        public static StorageLockContext Current => GetCurrent("_StorageDBLockContext", ref _current, () => { return new StorageLockContext(); });

        public static new void ResetConnection()
        {
            // Uses the same key and field as Current, so both act on one cached context.
            ResetConnection("_StorageDBLockContext", ref _current);
        }

        public StorageLockContext() : this(ConnectionStringName) { }

        public StorageLockContext(string nameOrConnectionString) : base(nameOrConnectionString) { }
    }
}
