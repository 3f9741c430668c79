using OnlineBase;
using OnlineBase.Model;
using System;

namespace StorageBase.Db.Model
{
    /// <summary>
    /// A work server unit: its work database (a connection string, or "name=X" for a configured
    /// one) and the work storage its documents are copied to.
    /// </summary>
    public class WorkUnit : IModelBase, SelfTestDBModel
    {
        public Guid Id { get; set; }
        public EDatacenter DataCenter { get; set; }
        public bool Enabled { get; set; }
        public string WorkDBConnection { get; set; }
        public Guid WorkStorage_Id { get; set; }
    }
}
