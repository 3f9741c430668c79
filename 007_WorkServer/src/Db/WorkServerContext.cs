/*
 * Gives WorkServer code per-thread access to the WorkServer database through Dapper, keeping SQL
 * text in static strings and running it against Current.Connection. Current is built from the
 * ConnectionString of the calling thread, so that string has to be set on the same thread first,
 * and ResetConnection drops the thread's context along with the lock context. Every query method
 * goes through Current rather than the instance it is called on, so any instance reaches the
 * thread's one connection. The methods read and change documents, presences, revision operations,
 * document parts, pending parts, locks and document users, and the delete loops remove rows in
 * batches of up to 100.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using OnlineBase.Db;
using Dapper;
using DapperExtensions;
using System.Data;
using WorkServer.Db.Model;
using OnlineBase;
using LicenseBase.Db.Action;
using StorageBase.Db.Model;
using AltaLin = Pelvilin.AltaLin.Model;

namespace WorkServer.Db
{
    /// <summary>
    /// Class responsible for connection to the WorkServer database
    /// </summary>
    public class WorkServerContext : DatabaseBase<WorkServerContext>
    {
        /// <summary>
        /// ConntectionString for the WorkServer database neeed to have been wet before we 
        /// access the WorkServerContext.Current.
        /// </summary>
        [ThreadStatic]
        public static string ConnectionString;

        /// <summary>
        /// Singelton to the WorkServer database connection
        /// </summary>
        [ThreadStatic]
        private static WorkServerContext _current = null;
        /// <summary>
        /// The factory passed to GetCurrent builds a context from the calling thread's
        /// ConnectionString, which is null on a thread that never set it because the field is
        /// ThreadStatic.
        /// </summary>
        public static WorkServerContext Current
        {
            get
            {
                return GetCurrent("_WorkServerContext", ref _current, () => new WorkServerContext(WorkServerContext.ConnectionString));
            }
        }

        public static void ResetConnection()
        {
            ResetConnection("_WorkServerContext", ref _current);
            // As long as the license database shares the same db we need this:
            WorkServerLockContext.ResetConnection();
        }

		/// <summary>
		/// Chains to the string constructor with a named connection entry instead of the
		/// ThreadStatic ConnectionString.
		/// </summary>
		public WorkServerContext() : this("name=WorkServerConnection") { }
		public WorkServerContext(string connectionstring) : base(connectionstring) { }

		public Document GetDocument(Guid docid)
		{
			// DapperExtensions looks the Document up by its key column.
			return Current.Connection.Get<Document>(docid);
		}

		/// <summary>
		/// Revision is incremented inside one UPDATE, so the read and the add happen in the
		/// database together; the editor and a UTC time are stamped in the same statement.
		/// </summary>
		static readonly string SQLDocumentIncRevision = "UPDATE Documents SET Revision=Revision+1,ModifyByUserId=@UserId,ModifyDate= GETUTCDATE() WHERE [Id]=@Id";

		public void DocumentIncRevision(Guid docid)
		{
            // UserLogin.CurrentUser has to be set, as inside a UserLogin.Scope, because its Id
            // fills ModifyByUserId.
            Current.Connection.Execute(SQLDocumentIncRevision, new { Id = docid, UserId = UserLogin.CurrentUser.Id });
		}

        static readonly string SQLDocumentSetTimeOut = "UPDATE Documents SET [TimeOut]=@TimeOut WHERE [Id]=@Id";
        public void DocumentSetTimeOut( Document document )
        {
          // Only the TimeOut column is written; other changed fields on the passed document are
          // not saved here.
          Current.Connection.Execute( SQLDocumentSetTimeOut, new { Id = document.Id, TimeOut = document.TimeOut } );
        }

        static readonly string SQLGetDocumentPresence = "SELECT * FROM Presences WHERE [Document_Id]=@Id";
        public IEnumerable<Presence> GetDocumentUserPresence(Guid docid)
        {
            return Current.Connection.Query<Presence>(SQLGetDocumentPresence, new { Id = docid });
        }

        static readonly string SQLGetLongPollersOnServer = "SELECT * FROM Presences WHERE [Document_Id]=@Id AND Server=@Server";
        public IEnumerable<Presence> GetLongPollersOnServer(Guid docid, string thisserver)
        {
            return Current.Connection.Query<Presence>(SQLGetLongPollersOnServer, new { Id = docid, Server = thisserver });
        }

        /// <summary>
        /// If thisserver is null, Server!=NULL is unknown in SQL and no rows come back; the IS NOT
        /// NULL test keeps presences without a server out.
        /// </summary>
        static readonly string SQLGetLongPollersFromOtherServers = "SELECT * FROM Presences WHERE [Document_Id]=@Id AND Server IS NOT NULL AND Server!=@Server";
        public IEnumerable<Presence> GetLongPollersOnOtherServers(Guid docid, string thisserver)
        {
            return Current.Connection.Query<Presence>(SQLGetLongPollersFromOtherServers, new { Id = docid, Server = thisserver });
        }

        static readonly string SQLGetDocumentUserPresenceForUserById = "SELECT * FROM Presences WHERE [Document_Id]=@DocId AND [UserId]=@UserId";
        public Presence GetDocumentUserPresenceForUserById(Guid docid, Guid userid)
        {
            // FirstOrDefault gives null when the user has no presence on the document, and returns
            // just one row if several match.
            return Current.Connection.Query<Presence>( SQLGetDocumentUserPresenceForUserById, new { DocId = docid, UserId = userid } ).FirstOrDefault();
        }

        static readonly string SQLGetPresenceForConection = "SELECT * FROM Presences WHERE [ConnectionId]=@Id";
        public IEnumerable<Presence> GetPresenceForConection( string connectionid )
        {
          return Current.Connection.Query<Presence>( SQLGetPresenceForConection, new { Id = connectionid } );
        }

        public bool HasDocumentUsers(Guid docid)
        {
            // Counts Presences rows, not DocumentUsers, so a document with users listed but nobody
            // present returns false.
            return Current.Connection.Count<Presence>(Predicates.Field<Presence>(f => f.Document_Id, Operator.Eq, docid)) > 0;
        }

        /// <summary>
        /// SQL never treats NULL = NULL as true, so the extra IS NULL branch is what lets a
        /// presence with no ConnectionId be deleted.
        /// </summary>
        static readonly string SQLDeletePresence = "DELETE FROM Presences WHERE [Document_Id]=@DocId AND [UserId]=@UserId AND ([ConnectionId]=@ConnectionId OR (@ConnectionId IS NULL AND [ConnectionId] IS NULL))";

        public void DeletePresence(Presence presence)
        {
            Current.Connection.Execute(SQLDeletePresence, new { DocId = presence.Document_Id, UserId = presence.UserId, ConnectionId = presence.ConnectionId });
        }

		/// <summary>
		/// Bumps a counter separate from Revision, leaving the document content revision untouched.
		/// </summary>
		static readonly string SQLDocumentIncLogInOffRev = "UPDATE documents SET UserLoginOffRev=UserLoginOffRev+1 WHERE [Id]=@DocId";
        public void DocumentIncLogInOffRev( Guid docid )
        {
          Current.Connection.Execute( SQLDocumentIncLogInOffRev, new { DocId = docid } );
        }

        /// <summary>
        /// The revision test is inclusive and rows come back in Id order: revision 5 returns
        /// operations at revisions 5, 6 and up, except those by the excluded user.
        /// </summary>
        static readonly string SQLGetDocumentRevisionOpr = "SELECT * FROM RevisionOperations WHERE [Document_Id]=@Id AND Revision >= @Revision AND UserId != @ExclUser ORDER BY Id";
        public IEnumerable<RevisionOperation> GetDocumentRevisionOperations(Guid docid, int revision, Guid? excluser=null)
        {
            // A null excluser becomes Guid.Empty, so only operations whose UserId is Guid.Empty
            // are then left out.
            excluser = excluser ?? Guid.Empty;

            return Current.Connection.Query<RevisionOperation>(SQLGetDocumentRevisionOpr, new { Id = docid, Revision = revision, ExclUser = excluser });
        }

        static readonly string SQLDeleteDocumentRevisionOpr = "DELETE  TOP( 100) RevisionOperations FROM RevisionOperations WHERE [Document_Id]=@Id";

        /// <summary>
        /// Each Execute returns the number of rows deleted, and the loop stops at zero; 250 rows
        /// take four calls: 100, 100, 50, 0.
        /// </summary>
        public void DeleteDocumentRevisionOperations(Guid docid)
        {
            // owuld clog up the log file we in batches...
            while (Current.Connection.Execute(SQLDeleteDocumentRevisionOpr, new { Id = docid }) != 0)
            {
            }
        }

        /// <summary>
        /// The minutes are negated before being sent, so 30 gives a cutoff of
        /// DateAdd(minute,-30,GETUTCDATE()), half an hour ago, and 0 makes the cutoff now.
        /// </summary>
        static readonly string SQLDeleteOldRevisions = "DELETE TOP( 100) RevisionOperations FROM RevisionOperations WHERE [RevTime] < DateAdd( minute,@timeout,GETUTCDATE())";
        public void DeleteOldRevisionOperations(int timeoutinmin)
        {
            while (Current.Connection.Execute(SQLDeleteOldRevisions, new { timeout = -timeoutinmin }) != 0)
            {
            }
        }

        /// <summary>
        /// The LEFT JOIN with Documents.Id IS NULL picks revision operations whose document row no
        /// longer exists, 100 per statement until none remain.
        /// </summary>
        static readonly string SQLDeleteDanglingRevisions = "DELETE TOP( 100) RevisionOperations FROM RevisionOperations LEFT JOIN Documents ON RevisionOperations.Document_Id = Documents.Id WHERE Documents.Id IS NULL";
        public void DeleteDanglingRevisions()
        {
            while (Current.Connection.Execute(SQLDeleteDanglingRevisions) != 0)
            {
            }
        }

        static readonly string SQLGetDocumentPartByName = "SELECT * FROM DocumentParts WHERE [Document_Id]=@DocId AND name=@PartName";
        static readonly string SQLGetDocumentParts = "SELECT * FROM DocumentParts WHERE [Document_Id]=@Id";

        public IEnumerable<DocumentPart> GetDocumentParts(Guid docid)
        {
            return Current.Connection.Query<DocumentPart>(SQLGetDocumentParts, new { Id = docid });
        }

        public DocumentPart GetDocumentPartByName(Guid docid, string partname)
        {
            // Gives null when the document has no part with that name.
            return Current.Connection.Query<DocumentPart>(SQLGetDocumentPartByName, new { DocId = docid, PartName = partname }).FirstOrDefault();
        }

        static readonly string SQLUpadteDocumentPartState = "UPDATE DocumentParts SET [State]=@State WHERE [Id]=@Id";
        public void UpdateDocumentPartState(Guid partid, DocumentPart.StateType state )
        {
          Current.Connection.Execute( SQLUpadteDocumentPartState, new { Id = partid, State = state } );
        }

        static readonly string SQLGetPendingPart = "SELECT * FROM PendingParts WHERE [Document_Id]=@DocId AND [Part_Id]=@PartId";
        public PendingPart GetPendingPart(Guid docid, Guid partid)
        {
            // Gives null when no pending entry exists for that document and part.
            return Current.Connection.Query<PendingPart>(SQLGetPendingPart, new { DocId = docid, PartId = partid }).FirstOrDefault();
        }

        static readonly string SQLDeletePendingPart = "DELETE FROM PendingParts WHERE [Document_Id]=@DocId AND [Part_Id]=@PartId";
        public void DeletePendingPart(Guid docid, Guid partid)
        {
            Current.Connection.Execute(SQLDeletePendingPart, new { DocId = docid, PartId = partid });
        }

        static readonly string SQLGetPendingPartsForUser = "SELECT * FROM PendingParts WHERE [Document_Id]=@DocId AND [User_Id]=@UserId";
        public IEnumerable<PendingPart> GetPendingPartsForUser(Guid docid, Guid userid)
        {
            return Current.Connection.Query<PendingPart>(SQLGetPendingPartsForUser, new { DocId = docid, UserId = userid });
        }

        static readonly string SQLUpdateLockTimeout = "UPDATE Locks SET [UnlockTime]=@TImeOut WHERE [ObjectToLock]=@Id";
        public void UpdateLockTimeout(Guid lockid, DateTime timeout)
        {
            // Rows are matched on ObjectToLock, so lockid is the id of the locked object rather
            // than of a lock row.
            Current.Connection.Execute(SQLUpdateLockTimeout, new { Id = lockid, TImeOut = timeout });
        }

        static readonly string SQLGetDocumentUsersForDocument = "SELECT * FROM DocumentUsers WHERE [Document_Id]=@DocId";
        public IEnumerable<DocumentUser> GetDocumentUsersForDocument(Guid docid)
        {
            return Current.Connection.Query<DocumentUser>(SQLGetDocumentUsersForDocument, new { DocId = docid });
        }

        static readonly string SQLGetDocumentUser = "SELECT * FROM DocumentUsers WHERE [Document_Id]=@DocId AND [User_Id]=@UserId";
        public DocumentUser GetDocumentUser(Guid docid, Guid userid)
        {
            // Gives null when the user is not listed on the document.
            return Current.Connection.Query<DocumentUser>(SQLGetDocumentUser, new { DocId = docid, UserId = userid }).FirstOrDefault();
        }

        static readonly string SQLDeleteDocumentUsers = "DELETE FROM DocumentUsers WHERE [Document_Id]=@DocId";
        public void DeleteDocumentUsers(Guid docid)
        {
            // Removes every user row of the document in one statement, without batching.
            Current.Connection.Execute(SQLDeleteDocumentUsers, new { DocId = docid });
        }

        /// <summary>
        /// Row shape for the part-and-document join queries; Dapper fills properties by matching
        /// column names without regard to case, so dp.state lands in State.
        /// </summary>
        public class AdminOpenParts
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public Guid Document_Id { get; set; }
            public string BlobName { get; set; }
            public PartType PartType { get; set; }
            public DocumentPart.StateType State { get; set; }
            public int Revision { get; set; }
            public int XmlRevision { get; set; }
            public int XmlDocumentRevision { get; set; }
            public string ContainerName { get; set; }
            public Guid Storage_Id { get; set; }
        }

        /// <summary>
        /// Lists every part of every document and reads all rows into a list; the INNER JOIN leaves
        /// out parts whose document row is gone.
        /// </summary>
        public List<AdminOpenParts> GetDocumentParts()
        {
            var result = Current.Connection.Query<AdminOpenParts>(
                "SELECT  dp.Id,dp.Name, dp.Document_Id, dp.BlobName, dp.PartType, dp.state, " +
                "   dp.Revision, dp.XmlRevision,dp.XmlDocumentRevision, d.ContainerName, d.Storage_Id " +
                "FROM DocumentParts AS dp " +
                "    INNER JOIN Documents AS d ON d.Id = dp.Document_Id").ToList();
            return result;
        }

        /// <summary>
        /// Gives null when no part has this Id or its document row is missing.
        /// </summary>
        public AdminOpenParts GetDocumentPart(Guid Id)
        {
            var result = Current.Connection.Query<AdminOpenParts>(
                "SELECT  dp.Id,dp.Name, dp.Document_Id, dp.BlobName, dp.PartType, dp.state, " +
                "   dp.Revision, dp.XmlRevision,dp.XmlDocumentRevision, d.ContainerName, d.Storage_Id " +
                "FROM DocumentParts AS dp " +
                "    INNER JOIN Documents AS d ON d.Id = dp.Document_Id " +
                "where dp.Id=@Id", new { Id = Id }).FirstOrDefault();
            return result;
        }

        public void UpdateXmlRevision(Guid partId, int xmlRevision)
        {
            // Changes only XmlRevision; Revision and XmlDocumentRevision keep their values.
            string sql = "UPDATE DocumentParts SET XmlRevision=@xmlRevision WHERE Id=@Id;";
            Current.Connection.Execute(sql, new { Id = partId, xmlRevision = xmlRevision });
        }
    }
}
