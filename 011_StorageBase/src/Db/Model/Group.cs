/*
 * A named group tied to a Customer_Id. The default constructor gives it a new Guid, while the copy
 * constructor keeps the source Id, so both objects refer to one group.
 */
using OnlineBase.Model;
using OnlineBase.Security;
using System;

namespace StorageBase.Db.Model
{
    public class Group : IModelBase, ISecurityEnabled, SelfTestDBModel
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid Customer_Id { get; set; }

        public Group(Group copy)
            : base()
        {
            Id = copy.Id;
            Name = copy.Name;
            Customer_Id = copy.Customer_Id;
        }

        public Group()
            : base()
        {
            Id = Guid.NewGuid();
        }
    }
}
