/*
 * Tracks which users are present in a document using Presence rows that expire after a timeout.
 * Connect adds or refreshes a user's row, and a lost connection only pushes the timeout forward,
 * so the user can reconnect within that window. RemoveInactiveUsers clears expired rows, rolling
 * back each user's pending changes, and closes the document once nobody is left and the document's
 * own timeout has passed. Adding or removing a presence increments the document's login/logoff
 * revision.
 */
using OnlineBase;
using StorageBase.Db.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using WorkServer.Db.Model;
using LicenseBase.Security;
using WorkServer.Db.Transactions;
using OpenDocument= StorageBase.Db.Model.OpenDocument;
using WorkUnit = StorageBase.Db.Model.WorkUnit;
using Document = WorkServer.Db.Model.Document;

namespace WorkServer.Db.Action
  {
  public class DocumentPresenceAction : DocumentAction
    {
    /// <summary>
    /// Thirty seconds. Used both as the lifetime of a refreshed presence and as the default grace
    /// period after a lost connection.
    /// </summary>
    public static readonly TimeSpan PresenseTimeout = new TimeSpan(0, 0, 30);       // Connection is lost if no Signalr communication on all connections to this document within this time 
    

    public DocumentPresenceAction(Guid docid)
      : base(docid)
      {
      }

    public DocumentPresenceAction(Document doc)
      : base(doc)
      {
      }

    public static DocumentPresenceAction Open(Guid docid, bool openexisting = false)
      {
      Document doc = DocumentAction.OpenInternalWithRetry(docid, openexisting);

      if (doc == null)
        return null;
      return new DocumentPresenceAction(doc);
      }

    /// <summary>
    /// Each user has at most one presence per document. A second client of the same user may take
    /// over only after the first client's presence has timed out. Otherwise
    /// AlreaddyConnectWithOtherClient is thrown.
    /// </summary>
    public void Connect(string connectionid, LicenseBaseUser user, string clientId, string platform)
      {
      Log.Debug("Document Connect: docId=" + Document.Id + ", connectionId=" + connectionid, this.Document);

      this.CheckSecurity(AccessType.Read);
      Presence connection = WorkServerContext.Current.GetDocumentUserPresenceForUserById(Document.Id, user.Id);
      if (connection != null)
        {
        if (connection.ClientId != clientId)
          {
          if (connection.TimeOut < DateTime.UtcNow)
            connection.ClientId = clientId;

          else
            throw new AlreaddyConnectWithOtherClient();
          }
        // A refresh pushes the timeout forward and records the new connection and server, but does
        // not change the login/logoff revision.
        connection.TimeOut = DateTime.UtcNow + DocumentPresenceAction.PresenseTimeout;
        connection.ConnectionId = connectionid;
        if (connection.Server != DocumentAction.ServerId)
          connection.Server = DocumentAction.ServerId;
        DapperExtensions.DapperExtensions.Update(WorkServerContext.Current.Connection, connection, null, null, false);

        return;
        }

      connection = new Presence
        {
        UserId = user.Id,
        ClientId = clientId,
        ConnectionId = connectionid,
        Document_Id = Document.Id,
        LoginTime = DateTime.UtcNow,
        UserEmail = user.Email,
        UserDisplayName = user.Name,
        TimeOut = DateTime.UtcNow + DocumentPresenceAction.PresenseTimeout,
        Server = DocumentAction.ServerId,
        Platform = platform
        };
      DapperExtensions.DapperExtensions.Insert<Presence>(WorkServerContext.Current.Connection, connection);

      WorkServerContext.Current.DocumentIncLogInOffRev(Document.Id);
      }


    public void Disconnect(Guid userid)
      {
      Presence connection = WorkServerContext.Current.GetDocumentUserPresenceForUserById(Document.Id, userid);
      if (connection == null)
        return;
      DisconnectUserConnection(connection);
      }

    /// <summary>
    /// Called when a connection id goes away. Every presence on that connection gets a grace
    /// timeout instead of being deleted. Then each affected open document, counted once through the
    /// set, gets a delayed copyback check, 10 seconds by default.
    /// </summary>
    public static void DisconnectAllDocs(string connectionid, TimeSpan? timeout = null, int delayedcheckms = 10000)
      {
      IEnumerable<Presence> conlist = WorkServerContext.Current.GetPresenceForConection(connectionid);
      HashSet<Guid> lostConnectionsForDocId = new HashSet<Guid>();

      foreach (Presence connection in conlist)
        {
        LostConnection(connection, timeout);
        lostConnectionsForDocId.Add(connection.Document_Id);
        }

      foreach(Guid docId in lostConnectionsForDocId)
        {
        //get workunit from docid
        StorageBase.Db.Model.OpenDocument opendoc = DapperExtensions.DapperExtensions.Get<StorageBase.Db.Model.OpenDocument>(StorageBase.Db.StorageContext.Current.Connection, docId);
        // Documents that are no longer open have no work unit and are skipped.
        if(opendoc == null)
          continue;

        // Sets the shared static connection string to the work unit's database before the document
        // and user lookups below.
        WorkServerContext.ConnectionString = DapperExtensions.DapperExtensions.Get<StorageBase.Db.Model.WorkUnit>(StorageBase.Db.StorageContext.Current.Connection, opendoc.WorkUnit_Id).WorkDBConnection;

        //check if worker has to be terminated
        LicenseBase.Db.Model.DbUser savingUser = LicenseBase.Db.Action.UserAction.Get(DocumentAction.Get(docId).ModifyByUserId);
        DocumentAction.DoDelayedCopybackCheck(docId, savingUser, delayedcheckms);
        }
      }


    /// <summary>
    /// Set the LostConnection Timer in the database, so the user can reconnect
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="timeout"></param>
    protected static void LostConnection(Presence connection, TimeSpan? timeout = null)
      {
      // With no timeout given, the grace period is 30 seconds, so the row expires 30 seconds from
      // now.
      if (timeout == null)
        timeout = PresenseTimeout;

      connection.TimeOut = DateTime.UtcNow + (TimeSpan)timeout;

      DapperExtensions.DapperExtensions.Update<Presence>(WorkServerContext.Current.Connection, connection);
      }




    /// <summary>
    /// Disconnects the user connection.
    /// </summary>
    /// <param name="connection">The connection to disconnect</param>
    protected void DisconnectUserConnection(Presence connection)
      {
      InternalRemovePresence(connection);

      //incrment the revision and login off revision
      WorkServerContext.Current.DocumentIncLogInOffRev(Document.Id);

      //call the document modify time
      LicenseBase.Db.Model.DbUser user = LicenseBase.Db.Action.UserAction.Get(Document.ModifyByUserId);
      // The delay is the presence timeout plus 10 seconds, so 40000 ms, which gives a reconnecting
      // user time before the close check runs.
      DocumentAction.DoDelayedCloseCheck(Document.Id, user, (int)DocumentPresenceAction.PresenseTimeout.TotalMilliseconds + 10000);
      }


    /// <summary>
    /// Rolls back the pending changes and removes the current the presence entry from the database.
    /// </summary>
    /// <param name="presence">The Presence instance</param>        
    public void InternalRemovePresence(Presence presence)
      {
      // Pending changes are rolled back before the row is deleted, while the presence still
      // identifies the user.
      RollbackPendingChanges(presence.UserId);
      WorkServerContext.Current.DeletePresence(presence);
      }
    

    /// <summary>
    /// Returns whether users remain, and false when the document was closed. Presence expiry always
    /// uses the current time. addtimeout only moves back the time against which the document's own
    /// TimeOut is compared. For example, with 60 seconds, the document closes only if its TimeOut
    /// is more than a minute in the past.
    /// </summary>
    public bool RemoveInactiveUsers(TimeSpan? addtimeout = null)
      {
      Log.Debug("RemoveInactiveUsers: " + Document.Id.ToString(), Document);

      DateTime timeouttime = DateTime.UtcNow;

      // Deferred LINQ query, evaluated by Count and again by the foreach.
      IEnumerable<Presence> connectionlist =
        from x in WorkServerContext.Current.GetDocumentUserPresence(Document.Id)
        where x.TimeOut < timeouttime
        select x;

      int removedcount = connectionlist.Count();

      foreach (Presence connection in connectionlist)
        {
        //rollback and delete
        InternalRemovePresence(connection);
        }

      if(addtimeout != null)
        timeouttime -= (TimeSpan)addtimeout;

      bool haveusers = WorkServerContext.Current.HasDocumentUsers(Document.Id);

      //if there are no users left: close the document
      if (!haveusers && (Document.TimeOut < timeouttime))
        {
        DoCloseDocument();
        return false;
        }

      //incrment the login-off revision
      if (removedcount > 0)
        WorkServerContext.Current.DocumentIncLogInOffRev(Document.Id);

      return haveusers;
      }


    /// <summary>
    /// By default it first purges expired presences, so only users still inside their timeout are
    /// listed. There is one entry per remaining presence row.
    /// </summary>
    public IList<Guid> GetUserIdsConnected(bool removeinactiveusers = true)
      {
      this.CheckSecurity(AccessType.Read);

      if (removeinactiveusers == true)
        {
        // delete possible timedout connections
        RemoveInactiveUsers(null);
        }

      // get remaining connections
      IList<Guid> connectedUsers = WorkServerContext.Current.GetDocumentUserPresence(Document.Id).ToList()
        .Aggregate(new List<Guid>(), (list, x) => {
          list.Add(x.UserId);
          return list;
          });

      return connectedUsers;
      }

    }
  }
