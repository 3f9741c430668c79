/*
 * Records one client connection to a document: the user and client, the server and platform, the
 * login time and the time-out time.
 */
using OnlineBase.Model;
using System;

namespace WorkServer.Db.Model
{
    public class Presence : SelfTestDBModel
    {
        public int Id { get; set; }

        public string ConnectionId { get; set; }

        public string ClientId { get; set; }

        public Guid UserId { get; set; }

        public string UserDisplayName { get; set; }

        public string UserEmail { get; set; }

        public string Server { get; set; }

        public Guid Document_Id { get; set; }

        public DateTime LoginTime { get; set; }

        public DateTime TimeOut { get; set; }

        public string Platform { get; set; }
    }
}
