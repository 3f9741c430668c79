using Dapper;
using DapperExtensions;
using OnlineBase.Db;
using StorageBase.Db.Model;
using StorageBase.JSON;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;

namespace StorageBase.Db {
    #region exeptions
    /// <summary>
    /// Thrown when retries run out; its type tells this case apart from a single failed attempt.
    /// </summary>
    public class AlreadyLockedkExeptionRetry : AlreadyLockedkExeption {
        public AlreadyLockedkExeptionRetry(Guid Id, Guid Owner) : base(Id, Owner) { }
    }
    #endregion

    /// <summary>
    /// A lock row in the database that expires on its own, held for the life of a using block. The
    /// same owner on the same thread can take it again, and the locks nest; only disposing the
    /// outermost one deletes the row.
    /// </summary>
    public class ObjectLock<T> : IDisposable where T : Lock, new() {
        /// <summary>
        /// An object can be locked again by the same owner on the same thread. The existing ObjectLock then becomes the parent of the new one.
        /// </summary>
        protected ObjectLock<T> parent = null;
        /// <summary>
        /// Connection to the database holding the locks
        /// </summary>
        protected SqlConnection Connection;
        /// <summary>
        /// The DbTable holding all Locks
        /// </summary>
        protected string Table;
        
        /// <summary>
        /// Holds all objectlocks, which are open in memory, key is id of object
        /// </summary>
         [ThreadStatic]
        protected static Dictionary<Guid, ObjectLock<T>> LockMap = new Dictionary<Guid, ObjectLock<T>>();
        /// <summary>
        /// Id of the object to lock
        /// </summary>
        public Guid Id {
            get;
            protected set;
        }
        /// <summary>
        /// Who owns the lock
        /// </summary>
        public Guid Owner {
            get;
            protected set;
        }
        /// <summary>
        /// Default timeout, after which time this lock will expire
        /// </summary>
        public static TimeSpan DefaultLockTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Default time to keep retrying to acquire the lock
        /// </summary>
        public static TimeSpan DefaultRetryTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Timeout, after which time this lock will expire
        /// </summary>
        public TimeSpan TimeOut {
            get;
            protected set;
        }
        /// <summary>
        /// Construct a new Lock and acquire the resource if not already locked
        /// throws a exeption if it failed, getting the resource
        /// </summary>
        /// <param name="id"></param>
        /// <param name="owner"></param>
        /// <param name="duration"></param>
        /// <param name="connection"></param>
        public ObjectLock(Guid id, Guid? owner, TimeSpan? duration, SqlConnection connection) {
            this.Connection = connection;
            this.Id = id;
            this.Owner = owner.HasValue ? owner.Value : LicenseBase.Db.Action.UserLogin.CurrentUser.Id;
            this.TimeOut = duration.HasValue ? duration.Value : DefaultLockTimeout;
            MakeLockAnyRetry();
        }
        /// <summary>
        /// Order matters: an inner lock only hands the map entry back to its parent and keeps the
        /// row. The outer lock removes its entry before the delete, and errors from the delete are
        /// ignored so that Dispose never throws.
        /// </summary>
        public void Dispose() {
            lock (LockMap) {
                if (this.parent != null) {
                    LockMap[this.Id] = this.parent; ;
                    return;
                } else {
                    LockMap.Remove(this.Id);
                }
            }
            try {

                Unlock(this.Owner);
            } catch (Exception) {

            }
        }
        /// <summary>
        /// throws if unable to acquire file
        /// </summary>
        protected void MakeLock() {
            // LockMap is thread-static, so the static initializer only runs for the first thread;
            // other threads see null and have to create their own map here.
            if (LockMap == null) {
                LockMap = new Dictionary<Guid, ObjectLock<T>>();
            }
            lock (LockMap) {
                // The lock is already held on this thread: the same owner nests, and a different
                // owner fails right away.
                if (LockMap.ContainsKey(this.Id)) {
                    this.parent = LockMap[this.Id];
                    if (this.parent.Owner != this.Owner) {
                        throw new AlreadyLockedkExeption(this.Id, this.Owner);
                    }
                    LockMap[this.Id] = this;
                    return;
                }
            }
            // Not held in memory, so the database decides who gets the lock.
            if (!CreateLock(this.Owner, this.TimeOut)) {
                Trace.WriteLine("Could not get lock for id:" + this.Id);
                throw new LockExeption();
            }
        }
        /// <summary>
        /// Tries to Lock, retrying after a short random delay
        /// </summary>
        protected void MakeLockAnyRetry() {
            DateTime end = DateTime.UtcNow + DefaultRetryTimeout;
            do {
                try {
                    
                    MakeLock();
                } catch {
                    // Waits between 10 and 209 ms, at random, so competing callers do not retry in
                    // step with each other.
                    System.Threading.Thread.Sleep(new Random().Next(200)+10);
                    continue;
                }
                return;
            } while (DateTime.UtcNow < end);
            throw new AlreadyLockedkExeptionRetry(this.Id, this.Owner);
        }
        /// <summary>
        /// Gets the current lock from database
        /// </summary>
        /// <returns></returns>
        protected T GetLock() {
            T vLock = Connection.Get<T>(Id);
            if (vLock == null) return null;
            if (vLock.UnlockTime < DateTime.UtcNow) {
                OnlineBase.Log.Warn("Lock was deleted because of timeout. ObjectId: " + vLock.ObjectToLock.ToString() + " Owner: " + vLock.LockOwner.ToString(), null);
                OnlineBase.ElmahEx.Log(new Exception("Lock was deleted because of timeout. ObjectId: " + vLock.ObjectToLock.ToString() + " Owner: " + vLock.LockOwner.ToString()));
                Connection.Delete(vLock);
                return null;
            }
            return vLock;
        }
        /// <summary>
        /// Get the instance of the lock
        /// returns false upon failure
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="lockDuration"></param>
        /// <returns></returns>
        protected bool CreateLock(Guid owner, TimeSpan lockDuration) {
            try {
                
                T x = new T();
                x.ObjectToLock = Id;
                x.UnlockTime = DateTime.UtcNow + lockDuration;
                x.LockOwner = owner;
                
                Connection.Insert(x);
                // Added only after the insert succeeds, so the map only holds locks this thread
                // owns in the database.
                LockMap.Add(Id, this);
                return true;
            } catch (Exception) { }
            T lo = GetLock();
            if (lo == null) return false;
            return false;
        }
        /// <summary>
        /// unlocks file if owned - if the timeout is too short and the lock gets released the data might be lost
        /// throws exception upon not unlocking
        /// </summary>
        /// <param name="owner"></param>
        public void Unlock(Guid owner) {
            
            // Table is inserted into the SQL text directly, so it must be set by the subclass
            // before this runs.
            if (Connection.Execute("DELETE FROM " + Table + " WHERE ObjectToLock=@id AND LockOwner=@lockowner", new { id = Id, lockowner = owner }) == 1) return;
            T vLock = GetLock();
            if (vLock == null) {
                OnlineBase.Log.Warn("Lock was deleted before lock scope ended - lock timeout, newownerid=" + owner.ToString(), null);
                return;
            }
            if (vLock.LockOwner != owner) {
                OnlineBase.Log.Warn("Lock was taken by another user because of lock timeout, newownerid = " + owner.ToString() + ", oldownerid=" + vLock.LockOwner + ", objectid=" + vLock.ObjectToLock.ToString(), null);
                throw new UnlockExeption();
            }
        }
    }

}
