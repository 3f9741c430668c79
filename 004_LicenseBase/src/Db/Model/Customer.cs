using DapperExtensions.Mapper;
using LicenseBase.Utilities;
using OnlineBase.DB;
using OnlineBase.Model;
using OnlineBase.Models;
using OnlineBase.Settings;
using System;
using System.ComponentModel.DataAnnotations;
using LicenseBase.Properties;

namespace LicenseBase.Db.Model
{
    /// <summary>
    /// Joined row of a customer and one of its licenses, filled by a query rather than mapped to a
    /// table.
    /// </summary>
    public class CustomerWithLicense
    {
        public Guid Customer_Id { get; set; }
        public string Name { get; set; }
        public int Notified { get; set; }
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
