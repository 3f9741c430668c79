/*
 * Registers or refreshes a user's presence on an open document in that document's work database.
 * ConnectEx finds the document in OpenDocumentCache and points WorkServerContext at its work
 * unit's database. It then updates the user's existing Presence row, or inserts a new one and
 * increments the document's log-in/log-off revision. An id that is not in the cache makes the call
 * return without writing anything.
 */
using System;
using DapperExtensions;
using StorageBase.Db.Model;
using WorkServer.Db.Model;
using LicenseBase.Security;
using OnlineBase;
using WorkServer.Db.Cache;
using WorkServer.Db.Action;

namespace WorkServer.Db.Action
{
    public class DocumentPresenceActionEx
    {
        protected Guid DocumentId;

        public DocumentPresenceActionEx(Guid docid)
        {
            DocumentId = docid;
        }

        public void ConnectEx(string connectionid, LicenseBaseUser user, string clientId, TimeSpan presenseTimeout, string platform)
        {
            Log.Debug("Document ConnectEx: docId=" + DocumentId + ", connectionId=" + connectionid);
            OpenDocument doc = OpenDocumentCache.Instance.GetOpenDocument(DocumentId);
            if (doc==null)
            {
                return;
            }
            WorkServerContext.ConnectionString = WorkUnitCache.Instance.GetWorkUnit(doc.WorkUnit_Id).WorkDBConnection;
            Presence p = WorkServerContext.Current.GetDocumentUserPresenceForUserById(DocumentId, user.Id);
            if (p != null)
            {
                // Another client may take over the presence only after it has timed out. While
                // TimeOut is still in the future, AlreaddyConnectWithOtherClient is thrown and
                // nothing is written.
                if(p.ClientId != clientId)
                {
                    if(p.TimeOut < DateTime.UtcNow)
                    {
                        p.ClientId = clientId;
                    }
                    else
                    {
                        throw new DocumentAction.AlreaddyConnectWithOtherClient();
                    }
                }
                // Each reconnect extends the timeout from now; for example, a 5-minute
                // presenseTimeout at 10:00 gives 10:05.
                p.TimeOut = DateTime.UtcNow + presenseTimeout;
                p.ConnectionId = connectionid;
                if (p.Server != DocumentAction.ServerId)
                {
                    p.Server = DocumentAction.ServerId;
                }
                WorkServerContext.Current.Connection.Update(p);
                return;
            }

            p = new Presence() { UserId = user.Id, ClientId = clientId, ConnectionId = connectionid , Document_Id=DocumentId, LoginTime=DateTime.UtcNow, UserEmail=user.Email, UserDisplayName=user.Name, TimeOut=DateTime.UtcNow + presenseTimeout, Server=DocumentAction.ServerId, Platform = platform};
            WorkServerContext.Current.Connection.Insert(p);

            WorkServerContext.Current.DocumentIncLogInOffRev(DocumentId);
        }


    }
}
