/*
 * The Licenses row model, with a copy constructor that builds a separate License from an existing
 * one.
 */
using System;
using OnlineBase.Model;

namespace LicenseBase.Db.Model
{
    /// <summary>
    /// A row of the Licenses table: Count seats of one application for one customer.
    /// </summary>
    public class License : IModelBase, SelfTestDBModel
    {
        public Guid Id { get; set; }
        public int ApplicationId { get; set; }
        public string Key { get; set; }
        public int Count { get; set; }
        public DateTime? ExpireDate { get; set; }
        public bool Active { get; set; }
        public bool AutoAssign { get; set; }
        public Guid Customer_Id { get; set; }
        public bool OfficePurchase { get; set; }

        /// <summary>
        /// Unlike DbUser, this leaves Id as Guid.Empty and every other property at its default.
        /// </summary>
        public License() { }

        /// <summary>
        /// Copies all nine properties; a new property must be added here as well, or copies lose
        /// it. A null copy throws NullReferenceException.
        /// </summary>
        public License(License copy)
        {
            Id = copy.Id;
            ApplicationId = copy.ApplicationId;
            Key = copy.Key;
            Count = copy.Count;
            ExpireDate = copy.ExpireDate;
            Active = copy.Active;
            AutoAssign = copy.AutoAssign;
            Customer_Id = copy.Customer_Id;
            OfficePurchase = copy.OfficePurchase;
        }
    }
}
