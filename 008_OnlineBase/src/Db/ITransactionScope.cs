/*
 * Lets callers enlist a volatile resource in a System.Transactions transaction.
 */
using System.Transactions;

namespace OnlineBase.Db
{
    public interface ITransactionScope
    {
        Enlistment EnlistVolatile(IEnlistmentNotification enlistmentNotification, EnlistmentOptions enlistmentOptions);
    }
  }
