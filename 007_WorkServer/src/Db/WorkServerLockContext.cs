/*
 * Database context for lock storage; Current hands out a cached instance built from
 * WorkServerContext.ConnectionString, and ResetConnection discards it.
 */
using System;

namespace WorkServer.Db
{
    public class WorkServerLockContext : OnlineBase.Db.DatabaseBase<WorkServerLockContext>
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy of this field.
        /// </summary>
        [ThreadStatic]
        private static WorkServerLockContext _current;
        public static WorkServerLockContext Current
        {
            get
            {
                return GetCurrent("_WorkServerLockContext", ref _current, () =>
                {
                    return new WorkServerLockContext(WorkServerContext.ConnectionString);
                });
            }
        }

        public static void ResetConnection()
        {
            ResetConnection("_WorkServerLockContext", ref _current);
        }

        /// <summary>
        /// Uses the named WorkServerConnection entry, not the string Current uses.
        /// </summary>
        public WorkServerLockContext()
            : this("name=WorkServerConnection")
        {
        }

        public WorkServerLockContext(string connectionstring)
            : base(connectionstring)
        {
        }
    }
}
