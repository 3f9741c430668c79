/*
 * Shapes of customer, licence, payment, application, property, login, company and account data as
 * clients receive them, each marked with IJSONBase. Most are plain property bags. Only the
 * external login entry converts a database model itself, copying just Provider and Email, and its
 * Get turns an array of entries into a list in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LicenseBase.Db.Model;
using OnlineBase.JSON;

namespace LicenseBase.JSON
{
    public class JSONCustomer : IJSONBase
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Usercount and Licensecount are counts only; the class holds no users or licences
        /// themselves.
        /// </summary>
        public int Usercount { get; set; }
        public int Licensecount { get; set; }
        public bool Active { get; set; }
        public DateTime CreateDate { get; set; }
        public string Purpose { get; set; }
    }

    /// <summary>
    /// Carries License's nine properties plus AppName and UsedCount, which the License row does not
    /// hold.
    /// </summary>
    public class JSONLicense : IJSONBase
    {
        public Guid Id { get; set; }
        public bool Active { get; set; }
        public int ApplicationId { get; set; }
        public string AppName { get; set; }
        public bool AutoAssign { get; set; }
        public int Count { get; set; }
        public int UsedCount { get; set; }
        public Guid Customer_Id { get; set; }
        public DateTime? ExpireDate { get; set; }
        public string Key { get; set; }
        public bool OfficePurchase { get; set; }
    }

    public class JSONPayment : IJSONBase
    {
        public string Amount { get; set; }
        public string Currency { get; set; }
        public DateTime Date { get; set; }
        public int NoUsers { get; set; }
        public string PdfUrl { get; set; }
        public string PdfName { get; set; }
        public DateTime? NextPaymentDate { get; set; }
    }

    public class JSONApplication : IJSONBase
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Handle { get; set; }
    }

    public class JSONApplicationProperty : IJSONBase
    {
        public Guid Id { get; set; }
        public int ProductId { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class JSONUserProperty : IJSONBase
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class JSONUserLicenseProperty : IJSONBase
    {
        public Guid Id { get; set; }
        public Guid UserLicense_Id { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class JSONExternalLoginEntry : IJSONBase
    {
        public string Provider { get; set; }
        public string Email { get; set; }

        public JSONExternalLoginEntry() { }

        /// <summary>
        /// Takes only Provider and Email; Id, UserId and ProviderKey are not copied. A null entry
        /// yields an object with both fields null instead of throwing.
        /// </summary>
        public JSONExternalLoginEntry(ExternalLoginEntry entry)
        {
            if (entry != null)
            {
                Provider = entry.Provider;
                Email = entry.Email;
            }
        }

        /// <summary>
        /// Keeps the order and count of entries, turning null elements into empty entries through
        /// the constructor; a null array makes Select throw ArgumentNullException.
        /// </summary>
        public static List<JSONExternalLoginEntry> Get(ExternalLoginEntry[] entries)
        {
            return entries.Select(e => new JSONExternalLoginEntry(e)).ToList();
        }
    }

    public class JSONMergeInformation : IJSONBase
    {
        public string InvitedCustomerName { get; set; }
        public string InviterCustomerName { get; set; }
        public int UserCount { get; set; }
    }

    public class JSONCompanyInfoData : IJSONBase
    {
        public bool IsDemoAccount { get; set; }
        public bool isofficepurchase { get; set; }
        public string licensekey { get; set; }
        public int licensecount { get; set; }
        public string customername { get; set; }
        public int usercount { get; set; }
        /// <summary>
        /// A list of full JSONUser objects, so each admin brings id, email, data centre and login
        /// times, not just a name.
        /// </summary>
        public List<JSONUser> admins { get; set; }
    }

    /// <summary>
    /// The MVO account page: demo or paid state, billing and the shop's prices.
    /// </summary>
    public class JSONCustomerAccountData : IJSONBase
    {
        public bool isdemouser { get; set; }
        public bool isofficepurchase { get; set; }
        public int daysremaining { get; set; }
        public int? DayUntilFileDeletion { get; set; }
        public int usercount { get; set; }
        public int currentlicensecount { get; set; }
        public int nextlicensecount { get; set; }
        public string nextbilling { get; set; }
        public int PaymentPeriod { get; set; }
        public bool cancelled { get; set; }
        public bool licenseexpired { get; set; }
        /// <summary>
        /// A decimal, paired with nextpaymentcurrency, while nextbilling and the three period
        /// prices are strings.
        /// </summary>
        public decimal nextpaymentamount { get; set; }
        public string nextpaymentcurrency { get; set; }
        public Guid licenseid { get; set; }
        public bool showwaitplease { get; set; }
        /// <summary>
        /// One buy link and one price per period of one, two or three years, paired by their
        /// property names.
        /// </summary>
        public string buyurl1year { get; set; }
        public string buyurl2year { get; set; }
        public string buyurl3year { get; set; }
        public string OneYearPrice { get; set; }
        public string TwoYearPrice { get; set; }
        public string ThreeYearPrice { get; set; }
        public string CurrencyId { get; set; }
    }
}
