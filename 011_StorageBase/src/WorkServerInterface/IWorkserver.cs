using System;

namespace StorageBase.WorkServerInterface
{
    /// <summary>
    /// What storage asks of the work server about a file's open work copy.
    /// </summary>
    public interface IWorkserver
    {
        /// <summary>Drops users that stopped working on the document; false when no one is left.</summary>
        bool RemoveInactiveUsers(Guid docid);
        bool RenameDocument(Guid docid, string newname);
        /// <summary>Copies an open work copy back to storage.</summary>
        void SaveWorkDocument(Guid docid);
        void ClearDocumentUsers(Guid docid);
    }

    /// <summary>
    /// The work server in use; set at start-up (WorkServer.WebApiConfig.Register).
    /// </summary>
    public static class WorkServerInstance
    {
        public static IWorkserver WorkServer { get; set; }
    }
}
