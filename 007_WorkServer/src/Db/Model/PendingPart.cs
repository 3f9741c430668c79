/*
 * Records a part revision by a user that is stored under its own BlobName. It implements
 * IStorablePart by finding the container through the owning document.
 */
using OnlineBase.Model;
using StorageBase.Db;
using System;
using WorkServer.Db.Action;

namespace WorkServer.Db.Model
{
    public class PendingPart : IModelBase, IStorablePart, SelfTestDBModel
    {
        public Guid Part_Id { get; set; }
        public Guid Document_Id { get; set; }
        public int Revision { get; set; }
        public Guid User_Id { get; set; }
        public string BlobName { get; set; }

        public string GetStorageName()
        {
            // Looks the document up through DocumentAction.Get on every call; no copy is cached
            // here.
            return DocumentAction.Get(Document_Id).ContainerName;
        }

        public string GetNameInStorage()
        {
            return BlobName;
        }
    }
}
