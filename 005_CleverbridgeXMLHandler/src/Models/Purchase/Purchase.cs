/*
 * Plain data classes that XMLParser fills from a notification's Purchase element. A Purchase holds
 * three contact records, payment details, a status, timestamps and a list of items. Each item can
 * carry a delivery key, recurring-billing data and a gross price. The classes have no logic of
 * their own. Whether a property ends up set, null or at its default depends on which XML elements
 * the parser reads and which of them are present.
 */
using System;
using System.Collections.Generic;

namespace CleverbridgeXMLHandler.Models.Purchase
{
    public class Purchase
    {
        public BillingContact BillingContact { get; set; }

        public DeliveryContact DeliveryContact { get; set; }

        public LicenseeContact LicenseeContact { get; set; }

        public PaymentInfo PaymentInfo { get; set; }

        /// <summary>
        /// Null when the notification has no Items element, and an empty list when that element
        /// exists but holds no Item children.
        /// </summary>
        public List<Item> Items { get; set; }

        /// <summary>
        /// Filled by Enum.Parse from the StatusId text, so the text must match a member name in
        /// exact case, such as PAY. A numeric string such as 0 also works and maps to PAY. Any
        /// other text throws.
        /// </summary>
        public StatusIdTypes StatusId { get; set; }

        public string CustomerPdfDocumentUrl { get; set; }

        /// <summary>
        /// Required by the parser and converted with Convert.ToDateTime in the current culture; a
        /// missing CreationTime element throws.
        /// </summary>
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// Stays at default(DateTime), which is DateTime.MinValue, when the notification has no
        /// PaymentArriveTime element.
        /// </summary>
        public DateTime PaymentArriveTime { get; set; }

        public string InternalCustomer { get; set; }
    }

    /// <summary>
    /// The parser fills these properties through its optional lookup, so a property is null when
    /// its element is absent rather than causing an exception.
    /// </summary>
    public class BillingContact
    {
        public string Language { get; set; }

        public string LanguageId { get; set; }

        public string Firstname { get; set; }

        public string Lastname { get; set; }

        public string FirstnameRomanized { get; set; }

        public string LastnameRomanized { get; set; }

        public string Street1 { get; set; }

        public string PostalCode { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string StateId { get; set; }

        public string Country { get; set; }

        public string CountryId { get; set; }

        public string Email { get; set; }

        public string CompanyRomanized { get; set; }
    }

    public class DeliveryContact
    {
        public string Language { get; set; }

        public string LanguageId { get; set; }

        public string Firstname { get; set; }

        public string Lastname { get; set; }

        public string FirstnameRomanized { get; set; }

        public string LastnameRomanized { get; set; }

        public string Street1 { get; set; }

        public string PostalCode { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string StateId { get; set; }

        public string Country { get; set; }

        public string CountryId { get; set; }

        public string Email { get; set; }
    }

    public class LicenseeContact
    {
        public string Language { get; set; }

        public string LanguageId { get; set; }

        public string Firstname { get; set; }

        public string Lastname { get; set; }

        public string FirstnameRomanized { get; set; }

        public string LastnameRomanized { get; set; }

        public string Street1 { get; set; }

        public string PostalCode { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string StateId { get; set; }

        public string Country { get; set; }

        public string CountryId { get; set; }

        public string Email { get; set; }
    }

    public class PaymentInfo
    {
        public string Currency { get; set; }

        public string CurrencyId { get; set; }

        public string PaymentType { get; set; }

        public string PaymentTypeId { get; set; }

        /// <summary>
        /// Holds the element text exactly as read; it is not converted to a bool.
        /// </summary>
        public string IsPurchaseOrder { get; set; }
    }

    public enum StatusIdTypes
    {
        PAY, WOF, TST, REF
    }

    public class Item
    {
        public string ProductId { get; set; }

        public string ProductName { get; set; }

        public string ClientId { get; set; }

        /// <summary>
        /// Converted with Convert.ToInt32, so "3" parses to 3, while "2.5" or an empty element
        /// throws FormatException.
        /// </summary>
        public int Quantity { get; set; }

        public string YourProductId { get; set; }

        public Deliveries Deliveries { get; set; }

        public RecurringBilling RecurringBilling { get; set; }

        public bool IsCurrent { get; set; }

        public DateTime StartDate { get; set; }

        public int RunningNo { get; set; }

        public XMLCustomerPrice CustomerPrice { get; set; }
    }

    public class Deliveries
    {
        /// <summary>
        /// Null when the Deliveries element has no Key child.
        /// </summary>
        public Key Key { get; set; }

    }

    public class Key
    {
        public string DeliveryType { get; set; }

        public string DeliveryTypeId { get; set; }

        /// <summary>
        /// Filled from a Key element nested inside the Deliveries/Key element, not from the outer
        /// Key element's own text.
        /// </summary>
        public string KeyV { get; set; }

        public string KeyRaw { get; set; }
    }

    public class RecurringBilling
    {
        public DateTime NextBillingDate { get; set; }

        /// <summary>
        /// Read from a SubscriptionId attribute on RecurringBilling, in the cbt namespace, rather
        /// than from a child element.
        /// </summary>
        public string SubscriptionId { get; set; }
        
        public string ChangePaymentSubscriptionUrl { get; set; }

        public string CancellationUrl { get; set; }
    }

    public class XMLCustomerPrice
    {
        public TotalTotalPrice TotalTotalPrice { get; set; }
    }

    public class TotalTotalPrice
    {
        /// <summary>
        /// Kept as the XML text with no numeric or currency parsing, so its number format is
        /// whatever the notification contains.
        /// </summary>
        public string GrossPrice { get; set; }
    }
}
