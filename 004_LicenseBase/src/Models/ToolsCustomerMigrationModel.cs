/*
 * Data-transfer shapes for moving a customer into the tools system. A ToolsCustomerMigrationModel
 * carries the customer's identity, country and email domain plus a list of
 * ToolsProductMigrationModel entries, one per product. Each entry has its own license count,
 * optional deactivation date, two contact pairs and the id of the license it maps to.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace LicenseBase.Models
{
    public class ToolsProductMigrationModel
    {
        public int LicenseCount { get; set; }
        /// <summary>
        /// Null when no deactivation date is set.
        /// </summary>
        public DateTime? LicenseDeactivationDate { get; set; }
        public string EmailDomain { get; set; }
        public bool Cleverbridge { get; set; }
        public int Product { get; set; }

        public string Contact1Name { get; set; }
        public string Contact1Email { get; set; }
        public string Contact2Name { get; set; }
        public string Contact2Email { get; set; }

        public Guid License_Id { get; set; }
    }

    public class ToolsCustomerMigrationModel
    {
        public ToolsCustomerMigrationModel()
        {
            // Starting with an empty list lets callers Add products straight away without a null
            // check; a later setter can still replace it with null.
            Products = new List<ToolsProductMigrationModel>();
        }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Purpose { get; set; }
        public string Country_Id { get; set; }
        public List<ToolsProductMigrationModel> Products { get; set; }
        public DateTime CreateDate { get; set; }
        public string EmailDomain { get; set; }
    }
}
