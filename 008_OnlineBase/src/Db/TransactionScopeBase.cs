/*
 * Wraps a root TransactionScope that is created and then detached from the ambient
 * Transaction.Current, so later work does not enlist in it automatically. Nested instances only
 * point to their parent. Volatile enlistments are forwarded up to the root, which briefly restores
 * its transaction as ambient to enlist. Complete and Dispose act on the root only.
 */
using System;
using System.Transactions;

namespace OnlineBase.Db
{
	public class TransactionScopeBase<T> : IDisposable, ITransactionScope where T : TransactionScopeBase<T>
	{
		#region Fields

		public Transaction CurrentTransaction { get; protected set; }
		protected T Parent;
		protected TransactionScope TransactionScope;

		#endregion

		#region Ctor

		public TransactionScopeBase(T currentscope)
		{
			if (currentscope == null)
			{
				var transactionOptions = new TransactionOptions() { IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TransactionManager.MaximumTimeout };

				this.TransactionScope = new TransactionScope(TransactionScopeOption.RequiresNew, transactionOptions);
				this.CurrentTransaction = Transaction.Current;
				// Clearing the ambient transaction keeps code that runs inside the scope from
				// joining it implicitly. Dispose restores it before disposing the
				// TransactionScope.
				Transaction.Current = null;
			}
			else
				this.Parent = currentscope;
		}

		#endregion

		#region IDisposable implementation

		public virtual void Dispose()
		{
			if (TransactionScope != null)
			{
				Transaction.Current = this.CurrentTransaction;
				CurrentTransaction = null;
				TransactionScope.Dispose();
			}
		}

		#endregion

		#region ITransactionScope implementation

		public virtual void Complete()
		{
			if (this.TransactionScope != null)
				this.TransactionScope.Complete();
		}

		public Enlistment EnlistVolatile(IEnlistmentNotification enlistmentNotification, EnlistmentOptions enlistmentOptions)
		{
			if (Parent != null)
				return Parent.EnlistVolatile(enlistmentNotification, enlistmentOptions);

			Transaction.Current = CurrentTransaction;
			var volEnlistment = CurrentTransaction.EnlistVolatile(enlistmentNotification, enlistmentOptions);
			Transaction.Current = null;

			return volEnlistment;
		}

		#endregion
	}
}
