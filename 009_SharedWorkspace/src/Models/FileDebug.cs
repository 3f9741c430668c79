using System;
using System.Collections.Generic;
using StorageBase.Db.Model;
using WorkServer.Db.Model;

namespace SharedWorkspace.Models
{
    public class FileDebug
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }

        public bool Binary { get; set; }
        public long Size { get; set; }

        public int Revision { get; set; }
        public DateTime LastModified { get; set; }
        public string LastModifiedBy { get; set; }

        public List<PartDebug> Parts { get; set; }

        public class PartDebug
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public long Size { get; set; }

            public int Revision { get; set; }
            public PartType PartType { get; set; }
            public DocumentPart.StateType State { get; set; }
        }

        public List<UserDebug> OnlineUsers { get; set; }

        public class UserDebug
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string Email { get; set; }

            public DateTime TimeOut { get; set; }
        }
    }
}
