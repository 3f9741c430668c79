/*
 * Enlists itself as a volatile resource in the given transaction scope, so that stored part
 * revisions are deleted when the transaction ends. Prepare always votes prepared. On commit it
 * deletes the part at the given revision, and on rollback it deletes revision + 1. Exceptions from
 * Delete are caught, so each outcome still reports Done.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Transactions;
using OnlineBase.Db;

namespace StorageBase.Db.Transactions
{
    public class UpdatePartTransaction : IEnlistmentNotification
    {
        private IStorablePart storable;
        private int revision;
        private Action.StorageAction storageaction;

        /// <summary>
        /// A null transaction throws, but only after the StorageAction has already been built from
        /// the storage.
        /// </summary>
        public UpdatePartTransaction(IStorablePart storable, int revision, Model.Storage storage, ITransactionScope transaction)
        {
            this.storable = storable;
            this.revision = revision;
            this.storageaction = new Action.StorageAction(storage);
            if (transaction == null)
            {
                throw new Exception("No current Transaction - a transaction scope is require to use the UpdatePartTransaction");
            }
            transaction.EnlistVolatile(this, EnlistmentOptions.None);
        }

        public void Commit(Enlistment enlistment)
        {
            try
            {
                storageaction.Delete(storable, revision);
            }
            catch (Exception)
            {
            }

            // Done is called whatever Delete did, so the transaction manager gets its answer from
            // this enlistment.
            enlistment.Done();
        }

        public void InDoubt(Enlistment enlistment)
        {
            enlistment.Done();
        }

        public void Prepare(PreparingEnlistment preparingEnlistment)
        {
            preparingEnlistment.Prepared();
        }

        public void Rollback(Enlistment enlistment)
        {
            try
            {
                // With revision 3, Commit deletes revision 3 and Rollback deletes revision 4.
                storageaction.Delete(storable, revision + 1);
            }
            catch (Exception)
            {
            }
            
            enlistment.Done();
        }
    }
}
