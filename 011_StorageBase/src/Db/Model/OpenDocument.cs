using OnlineBase.Model;
using System;

namespace StorageBase.Db.Model
{
    /// <summary>
    /// A file that has a work copy on a work unit; keyed by the file id (see OpenDocumentMapper).
    /// </summary>
    public class OpenDocument : IModelBase, SelfTestDBModel
    {
        public enum OpenState
        {
            CLOSED,
            opening,
            open,
            saving
        }

        public Guid File_Id { get; set; }
        public Guid WorkUnit_Id { get; set; }
        public OpenState State { get; set; }
    }
}
