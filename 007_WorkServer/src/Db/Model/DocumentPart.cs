/*
 * Holds one stored part of a document: its owner, revisions, load or edit state, type, size and
 * blob name. A new part gets a fresh Guid Id and the notloaded state. The copy constructor carries
 * every field over, so wrappers such as the lazy-loading subclass can be built from an existing
 * part.
 */
using OnlineBase.Model;
using StorageBase.Db;
using StorageBase.Db.Model;
using System;

namespace WorkServer.Db.Model
{
    public class DocumentPart : IModelBase, SelfTestDBModel
    {
        public enum StateType
        {
            notloaded,
            loaded,
            Unaffected, lazy = notloaded, // Unaffected: a stored part of a file not open; lazy: not yet copied to work storage
            /// <summary>
            /// The explicit 3 follows Unaffected (2), and lazy shares 0 with notloaded, so newpart
            /// is 4 and changed is 5; SetChanged depends on this order.
            /// </summary>
            deleted = 3,
            newpart,
            changed
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid Document_Id { get; set; }

        public int Revision { get; set; }

        public StateType State { get; set; }

        public PartType PartType { get; set; }

        public int XmlRevision { get; set; }

        public int XmlDocumentRevision { get; set; }

        public string BlobName { get; set; }

        public long Size { get; set; }

        public DocumentPart()
        {
            this.Id = Guid.NewGuid();

            State = StateType.notloaded;
            Revision = 0;
        }
        
        public DocumentPart(DocumentPart copy) 
        {
            this.Id = copy.Id;
            this.Name = copy.Name;
            this.Document_Id = copy.Document_Id;
            this.Revision = copy.Revision;
            this.State = copy.State;
            this.PartType = copy.PartType;
            this.XmlRevision = copy.XmlRevision;
            this.XmlDocumentRevision = copy.XmlDocumentRevision;
            this.BlobName = copy.BlobName;
            this.Size = copy.Size;
        }

        /// <summary>
        /// Returns the Id text when no BlobName has been set.
        /// </summary>
        public string GetNameInStorage()
        {
            if (BlobName == null) return Id.ToString();
            return BlobName;
        }

        public DocumentPart Clone()
        {
            // Makes a shallow copy that keeps the same Id.
            return (DocumentPart)this.MemberwiseClone();
        }

        /// <summary>
        /// Any state below newpart, including deleted, becomes changed and returns true. For
        /// example, loaded (1) becomes changed (5), while newpart and changed stay as they are and
        /// return false.
        /// </summary>
        public bool SetChanged()
        {
            if (State >= StateType.newpart) return false;
            State = StateType.changed;
            return true;
        }
    }
}
