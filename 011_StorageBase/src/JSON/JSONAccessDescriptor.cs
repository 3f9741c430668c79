/*
 * Carries one access grant for serialization: the access level, the user or group it targets with
 * a display name and email, and the workspace or file it applies to.
 */
using System;
using StorageBase.Db.Model;
using OnlineBase.JSON;

namespace StorageBase.JSON {
    public class JSONAccessDescriptor:IJSONBase {
        public AccessType Access { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public bool Group { get; set; }
        public Guid? Group_Id { get; set; }
        public Guid? WorkspaceId { get; set; }
        public Guid? FileId { get; set; }
        public Guid? UserId { get; set; }
    }
}
