/*
 * Records one grant of an AccessType, linking a workspace folder or a file with a user or a group
 * through nullable ids. The id properties are virtual, so AccessdescriptorLazyLoaded can override
 * Workspace_Id and drop its cached folder whenever the id changes.
 */
using OnlineBase.Model;
using OnlineBase.Security;
using System;

namespace StorageBase.Db.Model
{
    public class Accessdescriptor : ISecurityEnabled, IModelBase, SelfTestDBModel
    {
        public Guid Id { get; set; }
        public virtual Guid? Workspace_Id { get; set; }
        public virtual Guid? File_Id { get; set; }
        public virtual Guid? User_Id { get; set; }
        public virtual Guid? Group_Id { get; set; }
        public AccessType Access { get; set; }

        public Accessdescriptor()
            : base()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Copies Id as well, so the copy stands for the same row, while the default constructor
        /// assigns a fresh Guid.
        /// </summary>
        public Accessdescriptor(Accessdescriptor copy)
            : base()
        {
            Id = copy.Id;
            User_Id = copy.User_Id;
            Group_Id = copy.Group_Id;
            File_Id = copy.File_Id;
            Workspace_Id = copy.Workspace_Id;
            Access = copy.Access;
        }
    }
}
