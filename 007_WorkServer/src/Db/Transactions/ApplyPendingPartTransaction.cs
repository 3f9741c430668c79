/*
 * Enlists as a volatile resource in the current WorkTransactionScope and deletes the given part's
 * stored blob at its revision, but only if the transaction commits. The storage is resolved in the
 * constructor before the scope check, so that lookup runs even when the constructor then throws.
 */
using StorageBase.Db.Action;
using System;
using System.Transactions;
using WorkServer.Db.Action;
using WorkServer.Db.LazyLoad;
using WorkServer.Db.Model;

namespace WorkServer.Db.Transactions
{
    class ApplyPendingPartTransaction : IEnlistmentNotification
    {
        StorageBase.Db.Model.Storage storage;
        DocumentPart part;

        public ApplyPendingPartTransaction(DocumentPart part)
        {
            this.part = part;
            storage = new DocumentAction(part.Document_Id).GetStorage();
            if (WorkTransactionScope.CurrentScope == null)
                throw new Exception("No current Transaction - a transaction scope is require to use the ApplyPendingPartTransaction");

            // Volatile enlistment means this object takes part in the outcome only while the
            // process lives; nothing is recovered after a crash.
            WorkTransactionScope.CurrentScope.EnlistVolatile(this, EnlistmentOptions.None);
        }

        public void Commit(Enlistment enlistment)
        {
            try
            {
                var action = new StorageAction(storage);
                
                // The lazy wrapper gets its storage name from the owning document, which is read
                // from the database at this point.
                action.Delete(new DocumentPartLazyloaded(part), part.Revision);
            }
            catch (Exception)
            {            
            }
            // Exceptions from the delete are swallowed so Done is always called; a failed delete
            // leaves the blob in place.
            enlistment.Done();
        }

        public void InDoubt(Enlistment enlistment)
        {
            enlistment.Done();
        }

        public void Prepare(PreparingEnlistment preparingEnlistment)
        {
            // Always votes prepared; the only work happens in Commit.
            preparingEnlistment.Prepared();
        }

        public void Rollback(Enlistment enlistment)
        {
            // Nothing was done before the outcome, so a rollback has nothing to undo.
            enlistment.Done();
        }
    }
}
