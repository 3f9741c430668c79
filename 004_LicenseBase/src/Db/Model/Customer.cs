using DapperExtensions.Mapper;
using OnlineBase.Model;
using OnlineBase.Models;
using System;
using System.ComponentModel.DataAnnotations;

namespace LicenseBase.Db.Model
{
    /// <summary>
    /// A row of the Customers table (CustomerMapper). Notified records how far the expiry notices
    /// and file steps have gone.
    /// </summary>
    public class Customer : IModelBase
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public DateTime CreateDate { get; set; }
        public string Purpose { get; set; }
        public LicenseBase.Db.Action.CustomerNotifiedState Notified { get; set; }

        public Customer()
        {
            Id = Guid.NewGuid();
            CreateDate = DateTime.Now;
        }

        public Customer(Customer copy)
        {
            Id = copy.Id;
            Name = copy.Name;
            Active = copy.Active;
            CreateDate = copy.CreateDate;
            Purpose = copy.Purpose;
            Notified = copy.Notified;
        }
    }

    /// <summary>
    /// Joined row of a customer and one of its licenses, filled by a query rather than mapped to a
    /// table.
    /// </summary>
    public class CustomerWithLicense
    {
        public Guid Customer_Id { get; set; }
        public string Name { get; set; }
        public LicenseBase.Db.Action.CustomerNotifiedState Notified { get; set; }
        public Guid License_Id { get; set; }
        /// <summary>
        /// Null means the query returned no expiry for this license.
        /// </summary>
        public DateTime? ExpireDate { get; set; }
        public Applications ApplicationId { get; set; }
        public bool OfficePurchase { get; set; }
        /// <summary>
        /// Nullable because the license side of the join can lack a value.
        /// </summary>
        public int? License_Notify { get; set; }
    }

    /// <summary>
    /// This is not a table model it's only used in a query
    /// </summary>
    public class DbUserAdminWithPaidLicense
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string CustomerName { get; set; }
        /// <summary>
        /// These flags are filled by the query's column aliases, so renaming them breaks the
        /// mapping.
        /// </summary>
        public bool MVO { get; set; }
        public bool ALTALIX { get; set; }
    }

}
