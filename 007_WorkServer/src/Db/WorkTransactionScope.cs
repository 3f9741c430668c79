using System;
using OnlineBase.Db;
using System.Data.SqlClient;

namespace WorkServer.Db
{
    /// <summary>
    /// Basically the same logic as LicenseBase.Db.TransactionScope
    /// but this version is aware of the WorkServer database. Nested
    /// TransactionScopes are handled by incrementing a counter so the
    /// Transaction is only commit when the last scope are within the
    /// same using.
    /// </summary>
    public class WorkTransactionScope : TransactionScopeBase<WorkTransactionScope>
    {
        private bool Enlisted;

        [ThreadStatic]
        private static WorkTransactionScope _currentscope;

        public static WorkTransactionScope CurrentScope
        {
            get
            {
                return _currentscope;
            }
        }

        /// <summary>
        /// Only the outermost scope on a thread enlists the WorkServer connection. Nested scopes
        /// link to the current one as their parent and never enlist, so enlistDb is ignored for
        /// them.
        /// </summary>
        public WorkTransactionScope(bool enlistDb = true)
            : base(_currentscope)
        {
            if (_currentscope==null)
            {
                if (enlistDb)
                {
                    WorkServerContext.Current.Connection.EnlistTransaction(CurrentTransaction);
                    Enlisted = true;
                }
            }

            _currentscope = this;
        }

        /// <summary>
        /// The current scope is thread-static, so scopes must be disposed on the creating thread in
        /// reverse order of creation. Only the scope that enlisted detaches the connection.
        /// </summary>
        public override void Dispose()
        {
            _currentscope = Parent;

            base.Dispose();

            if (Enlisted)
            {
                WorkServerContext.Current.Connection.EnlistTransaction(null);
            }
        }
    }
}
