/*
 * Holds one row of a file's parts. The parameterless constructor gives each new part a fresh Guid
 * id, the (fileId, name) constructor chains to it and then sets the owner and name, and the copy
 * constructor keeps every value so that subclasses such as PartLazyLoaded wrap an existing row.
 */
using OnlineBase.Model;
using OnlineBase.Security;
using System;

namespace StorageBase.Db.Model
{
    /// <summary>
    /// One stored part of a file; each revision is kept in storage under the part's id.
    /// </summary>
    public class Part : IModelBase, ISecurityEnabled, SelfTestDBModel
    {
        public Guid Id { get; set; }
        public Guid File_Id { get; set; }
        public string Name { get; set; }
        public int Revision { get; set; }
        public long Size { get; set; }
        public PartType PartType { get; set; }

        public Part()
        {
            Id = Guid.NewGuid();
        }

        public Part(Guid fileId, string name) : this()
        {
            File_Id = fileId;
            Name = name;
        }

        /// <summary>
        /// Does not chain to this(), so no new Guid is made; keeping the copied Id means the copy
        /// names the same row and the same blob.
        /// </summary>
        public Part(Part copy)
        {
            Id = copy.Id;
            File_Id = copy.File_Id;
            Name = copy.Name;
            Revision = copy.Revision;
            Size = copy.Size;
            PartType = copy.PartType;
        }
    }
}
