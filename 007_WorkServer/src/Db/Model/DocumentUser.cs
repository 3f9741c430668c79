/*
 * Records one user's access level on one document, together with the user's email and name.
 */
using OnlineBase.Model;
using StorageBase.Db.Model;
using System;

namespace WorkServer.Db.Model
{
    public class DocumentUser : SelfTestDBModel
    {
        public Guid Document_Id { get; set; }

        public Guid User_Id { get; set; }

        public string User_Email { get; set; }

        public string User_Name { get; set; }
        public AccessType Access { get; set; }
    }
}
