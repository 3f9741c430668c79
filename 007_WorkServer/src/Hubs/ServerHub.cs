/*
 * Sets up server-to-server messaging over SignalR. ServerHub has no methods of its own and acts as
 * the broadcast channel. ServerHubConnection is one process-wide client connection to that hub. It
 * listens for DocumentChanged, which wakes long-polling users of that document on this server, and
 * for InvalidateToken, which records revoked tokens locally. GetConnectionId works only after a
 * successful Connect.
 */
using System;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;

namespace WorkServer.Hubs
{
    public class ServerHub : Hub
    {
        public ServerHub() : base()
        {
        }
    } // ServerHub

    public class ServerHubConnection : HubConnection
    {
        public class TestHub : Hub
        {
            /// <summary>
            /// Relays a document revision to every other connection in the group named by the
            /// document id.
            /// </summary>
            public void NotifyOthersInGroup(string documentId, int documentRevision)
            {
                Clients.OthersInGroup(documentId).Notify(documentId, documentRevision);
            }
        }

        private static ServerHubConnection instance = null;
        private static object mutex = new object();

        public ServerHubConnection(string url)
            : base(url)
        {
        }

        public static void Connect(string url)
        {
            // Connect is idempotent: the lock makes concurrent callers wait, and any call after an
            // instance exists returns at once.
            lock (mutex)
            {
                if (instance != null)
                {
                    return;
                }

                try
                {
                    instance = new ServerHubConnection(url);
                    OnlineBase.Log.Debug("Starting ServerHub Conncetion");
                    // The proxy and its handlers are set up before Start, because the SignalR
                    // client needs hub proxies to exist when the connection starts.
                    var sampleHub = instance.CreateHubProxy("ServerHub");

                    sampleHub.On<Guid>("DocumentChanged", (docid) =>
                    {
                        OnlineBase.Log.Debug($"DocumentChanged, docid: {docid}");
                        var action = new WorkServer.Db.Action.DocumentPresenceAction(docid);
                        action.NotifyOtherLongpollingUsersOnThisServer();
                    });

                    sampleHub.On<string, DateTime>("InvalidateToken", (token, expire) =>
                    {
                        OnlineBase.Log.Debug($"InvalidateToken, token: {token}");
                        InvalidTokenHandler.InvalidateToken(token, expire);
                    });

                    instance.Start().Wait(); // .. start it to let it connect

                    OnlineBase.Log.Debug("ServerHub conncetion started");
                }
                catch (Exception ex)
                {
                    Elmah.ErrorSignal.FromCurrentContext().Raise(new Exception("ServerHubConnection.Connect failed", ex));
                    // Clearing the instance lets a later Connect call try again.
                    instance = null;
                }
            }

        } // Connect

        public static string GetConnectionId()
        {
            if (instance == null)
            {
                throw new Exception("No ServerHub connection");
            }
            return instance.ConnectionId;
        }

    } // ServerHubConnection
}
