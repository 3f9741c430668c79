/*
 * The abstract base of File and Folder, holding the id, the name, the owning User_Id, an optional
 * workspace and parent, and the visibility flags.
 */
using System;
using OnlineBase.Model;
using OnlineBase.Security;

namespace StorageBase.Db.Model
{
    public abstract class Item : ISecurityEnabled
    {
        public Guid Id { get; set; }

        public String Name { get; set; }

        public virtual Guid User_Id { get; set; }

        public virtual Guid? Workspace_Id { get; set; }

        public virtual Guid? Parent_Id { get; set; }

        public virtual Boolean Hidden { get; set; }

        /// <summary>
        /// Null means not yet worked out; IsShared in the lazy-loaded subclasses computes the
        /// value, stores it here and writes it to the database.
        /// </summary>
        public Boolean? Shared { get; set; }

        public Boolean Disabled { get; set; }

        public Item()
        {
            // New items get a fresh Guid and start enabled; the copy constructor keeps the source
            // Id instead.
            Id = Guid.NewGuid();
            Disabled = false;
        }

        public Item(Item copy)
        {
            Id = copy.Id;
            Name = copy.Name;
            User_Id = copy.User_Id;
            Workspace_Id = copy.Workspace_Id;
            Parent_Id = copy.Parent_Id;
            Hidden = copy.Hidden;
            Shared = copy.Shared;
            Disabled = copy.Disabled;
        }
    }
}
