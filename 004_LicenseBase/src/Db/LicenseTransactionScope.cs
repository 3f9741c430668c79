/*
 * Keeps a per-thread chain of license transaction scopes. Only the outermost scope enlists the
 * current license connection in its transaction, and nested scopes just chain to their parent.
 */
using OnlineBase.Db;
using System;
using System.Transactions;

namespace LicenseBase.Db
{
    public class LicenseTransactionScope : TransactionScopeBase<LicenseTransactionScope>
    {
        [ThreadStatic]
        private static LicenseTransactionScope _currentscope = null;
        public static LicenseTransactionScope CurrentScope { get { return _currentscope; } }
        public LicenseTransactionScope()
            : base(_currentscope)
        {
            if (_currentscope == null)
            {
                LicenseContext.Current.Connection.EnlistTransaction(CurrentTransaction);
            }
            _currentscope = this;
        }

        public override void Dispose()
        {
            _currentscope = Parent as LicenseTransactionScope;
            base.Dispose();
            // Once the outermost scope is disposed, no parent remains, so the connection is
            // released from the transaction.
            if (_currentscope == null)
            {
                LicenseContext.Current.Connection.EnlistTransaction(null);
            }
        }
    }
}
