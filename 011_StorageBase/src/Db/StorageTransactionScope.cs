/*
 * Nests transaction scopes per thread. The storage connection is enlisted in the transaction when
 * the outermost scope opens and detached when that scope is disposed.
 */
using OnlineBase.Db;
using System;
using System.Transactions;

namespace StorageBase.Db
{
    public class StorageTransactionScope : TransactionScopeBase<StorageTransactionScope>
    {
        [ThreadStatic] private static StorageTransactionScope _currentscope;
        public static StorageTransactionScope CurrentScope => _currentscope;

        /// <summary>
        /// The scope that was current before becomes this scope's parent.
        /// </summary>
        public StorageTransactionScope():base(_currentscope)
        {
            // Only the outermost scope enlists, so nested scopes share its enlistment.
            if (_currentscope == null)
            {
                StorageContext.Current.Connection.EnlistTransaction(CurrentTransaction);
            }

            _currentscope = this;
        }

        public override void Dispose()
        {
            // The parent is restored first; if it is null, the outermost scope is ending and the
            // connection is detached.
            _currentscope = Parent;
            base.Dispose();
            if (_currentscope == null)
            {
                StorageContext.Current.Connection.EnlistTransaction(null);
            }
        }
    }
}
