using Dapper;
using DapperExtensions;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using LicenseBase.Security;
using Pelvilin.AltaLin.Model;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Security;
using OnlineBase;
using OnlineBase.Db;
using StorageBase.Db;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using WorkServer.Db;
using WorkServer.Db.Action;
using WorkServer.Db.Model;
using WorkServer.JSON;
using WorkServer.Security;

namespace WorkServer.Hubs
{
    public class DocumentHub : Hub
    {
        /// <summary>
        /// Get LicenseBaseUser
        /// </summary>
        ///
        /// <remarks>
        /// We can't use the GetLicenseBaseUser extension method because
        /// it accesses the http request message to get the authorization
        /// token. This is not available in SignalR connections.
        /// </remarks>
        ///
        protected LicenseBaseUser GetLicenseBaseUserFromConnection()
        {
            // Only the first AuthToken query value is used. Any failure while decoding it is
            // swallowed and yields null, which callers turn into a 401.
            try
            {
                foreach (var each in Context.QueryString)
                {
                    if (each.Key == "AuthToken")
                    {
                        return new LicenseBaseUser(new ClaimsPrincipal(new AuthTicketDataFormat().Unprotect(each.Value).Identity));
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// This method is called when the client is using long polling. 
        /// Its like a growing timeout.
        /// </summary>
        /// <param name="docid">Document to connect to</param>
        /// <param name="clientid">Id of the client that is connecting</param>
        /// <param name="nextPingSeconds">Seconds until the next ping</param>
        /// <returns>OK</returns>
		public string DocumentPing(Guid docid, string clientid, int nextPingSeconds = 25)
		{
			try
			{
				// long polling can block
				if (nextPingSeconds > 300)
				{
					// The ping interval is capped at 300 seconds, so the presence timeout never
					// exceeds 305 seconds.
					nextPingSeconds = 300;
				}

				// For example, the default of 25 seconds gives a 30-second presence timeout.
				var timeoutsoon = TimeSpan.FromSeconds(nextPingSeconds + 5); // give in a 5 second grace period

				var user = GetLicenseBaseUserFromConnection();
				if (user == null)
				{
					throw new HttpException(401, "Not Authorized");
				}

                using (new UserLogin.Scope(user))
                {
                    var presence = new DocumentPresenceActionEx(docid);
                    if (presence == null)
                        throw OnlineBase.HttpExceptionEx.DocumentNotFound();

					try
					{
                        presence.ConnectEx(Context.ConnectionId, UserLogin.CurrentUser, clientid, timeoutsoon, UserLogin.CurrentUser.AppId);
					}
					catch (WorkServer.Db.Action.DocumentAction.AlreaddyConnectWithOtherClient)
					{
						throw;
					}

					// The group name is the Guid in its default hyphenated form.
					// NotifyOthersInGroup must receive the same string to reach these clients.
					Groups.Add(Context.ConnectionId, docid.ToString());
					return "OK";
				}
			}
			catch (WorkServer.Db.Action.DocumentAction.TimeoutOpen)
			{
				Trace.WriteLine("Could not connect to document. Timeout occured.");
				throw;
			}
			finally
			{
				// The finally resets the thread's connections even when connecting throws, so none
				// carry over to the next call on this thread.
				CloseDatabases();
			}
		}

        /// <summary>
        /// Method that should be called when we connect to the signalr channel.
        /// </summary>
        /// <param name="docid">Document to connect to</param>
        /// <param name="clientid">Id of the client that is connecting</param>
        /// <returns>OK/Fail</returns>
        public string Connect(Guid docid, string clientid)
		{
			try
			{
				var user = GetLicenseBaseUserFromConnection();
				if (user == null)
				{
					throw new HttpException(401, "Not Authorized");
				}

                using (new UserLogin.Scope(user))
                {
                    var presence = new DocumentPresenceActionEx(docid);
                    if (presence == null)
                        throw OnlineBase.HttpExceptionEx.DocumentNotFound();

					try
					{
                        // Unlike DocumentPing, this uses the fixed PresenseTimeout and not a
                        // ping-based one.
                        presence.ConnectEx(
                            Context.ConnectionId,
                            UserLogin.CurrentUser,
                            clientid,
                            DocumentPresenceAction.PresenseTimeout,
                            UserLogin.CurrentUser.AppId);
					}
					catch (WorkServer.Db.Action.DocumentAction.AlreaddyConnectWithOtherClient)
					{
						throw;
					}

					Groups.Add(Context.ConnectionId, docid.ToString());

					return "OK";
				}
			}
			catch (WorkServer.Db.Action.DocumentAction.TimeoutOpen)
			{
				Trace.WriteLine("Could not connect to document. Timeout occured.");
				throw;
			}
			finally
			{
				CloseDatabases();
			}
		}

        public void Disconnect(Guid docid)
        {
            var user = GetLicenseBaseUserFromConnection();
            if (user == null)
            {
                throw new HttpException(401, "Not Authorized");
            }

            using (new UserLogin.Scope(user))
            {
                // Waits for the group removal to finish before the presence is disconnected, so
                // this connection stops receiving the document's notifications first.
                Groups.Remove(Context.ConnectionId, docid.ToString()).Wait();

                var presence = DocumentPresenceAction.Open(docid, true);
                if (presence != null)
                {
                    presence.Disconnect(UserLogin.CurrentUser.Id);
                }
            }

            CloseDatabases();
        }

        /// <summary>
        /// Method that is called from clients to fetch changes on the document we are
        /// connected to. Uses the current revision of the client to make the request
        /// the revision needs to be above the server revision.
        /// </summary>
        /// <returns>JSON in the form of a DocumentChangesDefinition object</returns>
        public Task<JSONNotify> GetChanges(Guid docid, int revision)
        {
            var user = GetLicenseBaseUserFromConnection();
            if (user == null)
            {
                throw new HttpException(401, "Not Authorized");
            }

            using (new UserLogin.Scope(user))
            {
                var presence = DocumentPresenceAction.Open(docid, true);
                if (presence == null)
                {
                    return null;
                }

                OnlineBase.Log.Debug("GetChanges document: " + docid, presence.Document);

                var result = presence.GetChanges(revision, UserLogin.CurrentUser.Id);

                // The changes are computed synchronously, so the connections can be reset before
                // the completed task is returned.
                CloseDatabases();
                return Task.FromResult<JSONNotify>(result);
            }
        }

		public override Task OnConnected()
		{
			// Resets any connections left on this thread before the base handler runs.
			CloseDatabases();
			return base.OnConnected();
		}

		public override Task OnDisconnected(bool stopCalled)
		{
			var user = GetLicenseBaseUserFromConnection();
			if (user == null)
			{
				throw new HttpException(401, "Not Authorized");
			}

			using (new UserLogin.Scope(user))
			{
				var principal = Context.User as WorkServerPrincipal;
				if (principal != null && principal.WorkUnit != null)
				{
					// This thread-static value must be set before WorkServerContext.Current is
					// first touched on this thread, because the context is created from it.
					WorkServerContext.ConnectionString = principal.WorkUnit.WorkDBConnection;
					DocumentPresenceAction.DisconnectAllDocs(Context.ConnectionId, null, 40000);
				}

				CloseDatabases();

				return base.OnDisconnected(stopCalled);
			}
		}

        /// <summary>
        /// Forwards a specific update request to everyone else who currently holds the same document open. 
        /// </summary>
        /// <param name="documentId">Id of document which has changed</param>
        /// <param name="documentRevision">Revision of the UpdateRequest that was accepted</param>
        public void NotifyOthersInGroup(string documentId, int documentRevision)
        {
            // OthersInGroup excludes the calling connection, so the sender is not notified of its
            // own change.
            Clients.OthersInGroup(documentId).Notify(documentId, documentRevision);            
        }

		/// <summary>
		/// All SignalR connections are Task based, which means the requests are asynchronous
		/// even within the using(DocumentPresenceAction p = DocumentPresenceAction.Open(docid, true)).
		/// They therefore need to open and close the database connections themselves since 
		/// they are not left to the OWIN startup. 
		/// </summary>
		private void CloseDatabases()
		{
			// WorkServerContext.ResetConnection also resets the lock context, so all four
			// connections are reset here.
			StorageContext.ResetConnection(); // if ConnectionStore used in SignalR
			LicenseContext.ResetConnection();
			WorkServerContext.ResetConnection();
        }
    }
}
