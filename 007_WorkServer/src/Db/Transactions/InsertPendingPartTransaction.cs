/*
 * Enlists in the current WorkTransactionScope so that a pending part's stored blob is deleted if
 * the transaction rolls back. On commit the blob is kept.
 */
using System;
using System.Transactions;
using WorkServer.Db.Action;
using WorkServer.Db.Model;

namespace WorkServer.Db.Transactions
{
    class InsertPendingPartTransaction : IEnlistmentNotification
    {
        PendingPart pendingpart;

        public InsertPendingPartTransaction(PendingPart pendingpart)
        {
            this.pendingpart = pendingpart;
            // Throws when no scope is active, because without one no rollback notice could reach
            // this object.
            if (WorkTransactionScope.CurrentScope == null)
                throw new Exception("No current Transaction - a transaction scope is require to use the InsertPendingPartTransaction");

            WorkTransactionScope.CurrentScope.EnlistVolatile(this, EnlistmentOptions.None);
        }

        public void Commit(Enlistment enlistment)
        {
            enlistment.Done();
        }

        public void InDoubt(Enlistment enlistment)
        {
            enlistment.Done();
        }

        public void Prepare(PreparingEnlistment preparingEnlistment)
        {
            // Votes prepared unconditionally; all cleanup is left to Rollback.
            preparingEnlistment.Prepared();
        }

        public void Rollback(Enlistment enlistment)
        {
            // Storage is resolved only at rollback time through the owning document. Any error is
            // swallowed so that Done is still reached.
            try
            {
                var storage = new DocumentAction(pendingpart.Document_Id).GetStorage();
                var action = new StorageBase.Db.Action.StorageAction(storage);
                action.Delete(pendingpart, pendingpart.Revision);
            }
            catch (System.Exception)
            {
            }
            enlistment.Done();
        }
    }
}
