using System;
using System.Collections.Generic;
using DapperExtensions;
using OnlineBase;
using StorageBase.Db;
using StorageBase.Db.Model;

namespace SharedWorkspace.Models
{
    public class ServerStatusModel
    {
        public List<WorkingDoc> Documents { get; protected set; }

        public enum ServerStatus { online, offline }

        public class Server
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Url { get; set; }
        }

        public class WorkingDoc
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string Owner { get; set; }
            public string OpenBy { get; set; }
            public DateTime TimeOut { get; set; }
            public OpenDocument.OpenState State { get; set; }
            public EDatacenter DataCenter { get; set; }
        }

        private int _nextserverid;
        public List<Server> Servers { get; protected set; }

        public ServerStatusModel()
        {
            _nextserverid = 1;
            Servers = new List<Server>();
            Documents = new List<WorkingDoc>();

            foreach (var document in StorageContext.Current.Connection.GetList<OpenDocument>())
            {
                Documents.Add(new WorkingDoc { Id = document.File_Id, State = document.State });
            }
        }

        public void AddServer(string name, string host)
        {
            string url = host + "/probe/index";

            Servers.Add(new Server
            {
                Id = _nextserverid++,
                Name = name,
                Url = url
            });
        }
    }
}
