using OnlineBase.Model;
using System;

namespace StorageBase.Db.Model
{
    /// <summary>
    /// A user a task is assigned to.
    /// </summary>
    public class TaskUser : SelfTestDBModel
    {
        public Guid Id { get; set; }
        public Guid Task_Id { get; set; }
        public string Email { get; set; }
        public Guid User_Id { get; set; }
    }
}
