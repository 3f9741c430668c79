/*
 * A membership row that pairs one group with one user and holds only their two ids.
 */
using OnlineBase.Model;
using System;

namespace StorageBase.Db.Model
{
    public class GroupUser : SelfTestDBModel
    {
        public Guid Group_Id { get; set; }
        public Guid User_Id { get; set; }

        public GroupUser()
        {
        }
    }
}
