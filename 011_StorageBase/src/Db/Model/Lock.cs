/*
 * A lock on one object, keyed by ObjectToLock, naming its LockOwner and the UTC time the lock
 * ends.
 */
using OnlineBase.Model;
using System;
using System.ComponentModel.DataAnnotations;

namespace StorageBase.Db.Model
{
    public class Lock : SelfTestDBModel
    {
        [Key]
        public Guid ObjectToLock { get; set; }

        public Guid LockOwner { get; set; }

        public DateTime UnlockTime { get; set; }

        /// <summary>
        /// Sets the end time to now plus the duration; for example, 5 minutes at 12:00 UTC gives
        /// 12:05 UTC. It always returns true and changes only this object.
        /// </summary>
        public Boolean UpdateLockTime(TimeSpan lockDuration)
        {
            UnlockTime = DateTime.UtcNow + lockDuration;

            return true; // Update should be done in Model.Model
        }

        public Lock()
        {
        }
    }
}
