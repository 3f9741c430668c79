/*
 * Maps notification XML documents onto the Purchase model. Each public Parse method checks that
 * the document root is its own notification type, in the namespace declared first on the root, and
 * returns null if it is not. It then resolves a second namespace from the Purchase element and
 * passes both to GetPurchase. GetPurchase builds the model top-down through the Mapping helpers,
 * and each item in turn maps its deliveries, recurring billing and price. Helpers return null for
 * absent optional sections, but required elements are dereferenced directly and throw
 * NullReferenceException when missing. IsIgnoredType reports whether the root is one of three
 * other notification types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CleverbridgeXMLHandler.Models.Purchase;

namespace CleverbridgeXMLHandler.XmlParser
{
    public class XMLParser
    {
        /// <summary>
        /// doc.Element only looks at the document's root element, so the method returns null unless
        /// the root itself is PaidOrderNotification.
        /// </summary>
        public static Purchase ParsePaidOrderNotification(XDocument doc)
        {
            // Uses the first namespace declaration on the root as the default namespace. A root
            // with none makes FirstOrDefault return null, and .Value then throws
            // NullReferenceException. If a prefixed declaration is listed first, its URI is used
            // instead.
            XNamespace nsDefault =
                XNamespace.Get(
                    doc.Root.Attributes().Where(a => a.IsNamespaceDeclaration).FirstOrDefault().Value);

            if (doc.Element(nsDefault + "PaidOrderNotification") == null)
                return null;

            // The Purchase element must exist in the root's namespace, or the next line throws
            // NullReferenceException.
            var Purchase = doc.Element(nsDefault + "PaidOrderNotification").Element(nsDefault + "Purchase");

            // Contact, item and status elements sit in a separate namespace declared on Purchase,
            // and the first declaration there is taken as that namespace.
            XNamespace nsCbt = XNamespace.Get(Purchase.Attributes().Where(a => a.IsNamespaceDeclaration).FirstOrDefault().Value);

            return GetPurchase(Purchase, nsCbt);
        }

        /// <summary>
        /// Same steps as ParsePaidOrderNotification, keyed on a
        /// RecurringBillingCanceledNotification root, and it produces the same Purchase shape.
        /// </summary>
        public static Purchase ParseRecurringBillingCanceledNotification(XDocument doc)
        {
            XNamespace nsDefault =
                XNamespace.Get(
                    doc.Root.Attributes().Where(a => a.IsNamespaceDeclaration).FirstOrDefault().Value);

            if (doc.Element(nsDefault + "RecurringBillingCanceledNotification") == null)
                return null;

            var Purchase = doc.Element(nsDefault + "RecurringBillingCanceledNotification").Element(nsDefault + "Purchase");

            XNamespace nsCBT = XNamespace.Get(Purchase.Attributes().Where(a => a.IsNamespaceDeclaration).FirstOrDefault().Value);

            return GetPurchase(Purchase, nsCBT);

        }

        /// <summary>
        /// Same steps as ParsePaidOrderNotification, keyed on a
        /// RecurringBillingReinstatedNotification root.
        /// </summary>
        public static Purchase ParseRecurringBillingReinstatedNotification(XDocument doc)
        {
            XNamespace nsDefault =
                XNamespace.Get(
                    doc.Root.Attributes().Where(a => a.IsNamespaceDeclaration).FirstOrDefault().Value);

            if (doc.Element(nsDefault + "RecurringBillingReinstatedNotification") == null)
                return null;

            var Purchase = doc.Element(nsDefault + "RecurringBillingReinstatedNotification").Element(nsDefault + "Purchase");

            XNamespace nsCBT = XNamespace.Get(Purchase.Attributes().Where(a => a.IsNamespaceDeclaration).FirstOrDefault().Value);

            return GetPurchase(Purchase, nsCBT);
        }

        /// <summary>
        /// Same steps as ParsePaidOrderNotification, keyed on a RefundNotification root.
        /// </summary>
        public static Purchase ParseRefundNotification(XDocument doc)
        {
            XNamespace nsDefault =
                XNamespace.Get(
                    doc.Root.Attributes().Where(a => a.IsNamespaceDeclaration).FirstOrDefault().Value);

            if (doc.Element(nsDefault + "RefundNotification") == null)
                return null;

            var Purchase = doc.Element(nsDefault + "RefundNotification").Element(nsDefault + "Purchase");

            XNamespace nsCBT = XNamespace.Get(Purchase.Attributes().Where(a => a.IsNamespaceDeclaration).FirstOrDefault().Value);

            return GetPurchase(Purchase, nsCBT);

        }

        /// <summary>
        /// Returns true only for these three root types. Any other root, including the four handled
        /// by the Parse methods, gives false. A root with no namespace declaration throws, as it
        /// does in the Parse methods.
        /// </summary>
        public static bool IsIgnoredType(XDocument doc)
        {
            XNamespace nsDefault =
                XNamespace.Get(
                    doc.Root.Attributes().Where(a => a.IsNamespaceDeclaration).FirstOrDefault().Value);
            if (doc.Element(nsDefault + "NewOfflinePaymentPurchaseNotification") != null) return true;
            if (doc.Element(nsDefault + "OnlinePaymentDeclined") != null) return true;
            if (doc.Element(nsDefault + "RecurringBillingOnHoldNotification") != null) return true;

            return false;
        }

        #region Mapping

        /// <summary>
        /// CreationTime and StatusId are required and throw when absent. The contacts, payment
        /// info, PDF URL, payment arrival time, items and internal customer are optional and come
        /// back as null or default when missing.
        /// </summary>
        private static Purchase GetPurchase(XElement Purchase, XNamespace cbt)
        {
            var p = new Purchase();
            p.BillingContact = GetBillingContact(Purchase.Element(cbt + "BillingContact"),cbt);
            p.LicenseeContact = GetLicenseeContact(Purchase.Element(cbt + "LicenseeContact"), cbt);
            p.PaymentInfo = GetPaymentInfo(Purchase.Element(cbt + "PaymentInfo"), cbt);
            p.CustomerPdfDocumentUrl = GetValue(Purchase, cbt + "CustomerPdfDocumentUrl");
            p.CreationTime = Convert.ToDateTime(Purchase.Element(cbt + "CreationTime").Value);
            // GetDate is evaluated twice, so the value is parsed twice. When the element is
            // absent, PaymentArriveTime keeps DateTime.MinValue.
            if(GetDate(Purchase, cbt + "PaymentArriveTime").HasValue)
                p.PaymentArriveTime = (DateTime)GetDate(Purchase, cbt + "PaymentArriveTime");

            p.Items = GetItems(Purchase.Element(cbt + "Items"), cbt);
            p.InternalCustomer = GetValue(Purchase, cbt + "InternalCustomer");
            // Enum.Parse is case-sensitive here. PAY maps to StatusIdTypes.PAY and pay throws
            // ArgumentException. A numeric string such as 3 maps by value to REF.
            p.StatusId = (StatusIdTypes)Enum.Parse(typeof(StatusIdTypes), Purchase.Element(cbt + "StatusId").Value);
            return p;
        }

        /// <summary>
        /// A null Items element gives null, while an Items element with no Item children gives an
        /// empty list. Items keep their document order.
        /// </summary>
        private static List<Item> GetItems(XElement Items, XNamespace cbt)
        {
            if (Items == null)
                return null;

            var ItemsList = Items.Elements(cbt + "Item");

            var uitems = new List<Item>();
            foreach (var Item in ItemsList)
            {
                uitems.Add(GetItem(Item,cbt));
            }
            return uitems;
        }

        /// <summary>
        /// ClientId, ProductId, ProductName and Quantity are required and throw when missing;
        /// YourProductId and the three nested sections are optional.
        /// </summary>
        private static Item GetItem(XElement Item, XNamespace cbt)
        {
            if (Item == null)
                return null;

            return new Item
            {
                ClientId = Item.Element(cbt + "ClientId").Value,
                ProductId = Item.Element(cbt + "ProductId").Value,
                ProductName = Item.Element(cbt + "ProductName").Value,
                Quantity = Convert.ToInt32(Item.Element(cbt + "Quantity").Value),
                YourProductId = GetValue(Item, cbt + "YourProductId"),
                Deliveries = GetDeliveries(Item.Element(cbt + "Deliveries"),cbt),
                RecurringBilling = GetRecurringBilling(Item.Element(cbt + "RecurringBilling"),cbt),
                CustomerPrice = GetCustomerPrice(Item.Element(cbt + "CustomerPrice"),cbt)
            };
        }

        /// <summary>
        /// Returns null when the item has no CustomerPrice. A CustomerPrice without TotalTotalPrice
        /// yields an object whose TotalTotalPrice is null.
        /// </summary>
        private static XMLCustomerPrice GetCustomerPrice(XElement CustomerPrice, XNamespace cbt)
        {
            if (CustomerPrice == null)
                return null;
            return new XMLCustomerPrice
            {
                TotalTotalPrice = GetTotalTotalPrice(CustomerPrice.Element(cbt + "TotalTotalPrice"),cbt)
            };
        }

        private static TotalTotalPrice GetTotalTotalPrice(XElement TotalTotalPrice, XNamespace cbt)
        {
            if (TotalTotalPrice == null)
                return null;

            return new TotalTotalPrice
            {
                GrossPrice = GetValue(TotalTotalPrice, cbt + "GrossPrice")
            };
        }

        /// <summary>
        /// NextBillingDate, ChangePaymentSubscriptionUrl and CancellationUrl are required children.
        /// SubscriptionId is an attribute looked up under the cbt namespace, so it must carry that
        /// namespace to be found. If any of these is missing, NullReferenceException is thrown.
        /// </summary>
        private static RecurringBilling GetRecurringBilling(XElement RecurringBilling, XNamespace cbt)
        {
            if (RecurringBilling == null)
                return null;

            return new RecurringBilling
            {
                NextBillingDate = Convert.ToDateTime(RecurringBilling.Element(cbt + "NextBillingDate").Value),
                ChangePaymentSubscriptionUrl = RecurringBilling.Element(cbt + "ChangePaymentSubscriptionUrl").Value,
                SubscriptionId = RecurringBilling.Attribute(cbt + "SubscriptionId").Value,
                CancellationUrl = RecurringBilling.Element(cbt + "CancellationUrl").Value
            };
        }

        /// <summary>
        /// A Deliveries element without a Key child still yields a Deliveries object, with its Key
        /// left null.
        /// </summary>
        private static Deliveries GetDeliveries(XElement Deliveries, XNamespace cbt)
        {
            if (Deliveries == null)
                return null;

            var newDeliveries = new Deliveries();
            if (Deliveries.Element(cbt + "Key") != null)
            {
                newDeliveries.Key = GetKey(Deliveries.Element(cbt + "Key"),cbt);
            }
            return newDeliveries;
        }

        /// <summary>
        /// Reads a Key element nested inside this one, as in Deliveries/Key/Key. Only KeyV is set,
        /// and the inner element is required.
        /// </summary>
        private static Key GetKey(XElement Key, XNamespace cbt)
        {
            return new Key
            {
                KeyV = Key.Element(cbt + "Key").Value
            };
        }

        /// <summary>
        /// Every field goes through GetValue, so a missing child gives null instead of throwing.
        /// </summary>
        private static BillingContact GetBillingContact(XElement BillingContact, XNamespace cbt)
        {
            if (BillingContact == null)
                return null;

            return new BillingContact
            {
                //optional fields
                City = GetValue(BillingContact, cbt + "City"),
                Country = GetValue(BillingContact, cbt + "Country"),
                CountryId = GetValue(BillingContact, cbt + "CountryId"),
                Email = GetValue(BillingContact, cbt + "Email"),
                Firstname = GetValue(BillingContact, cbt + "Firstname"),
                FirstnameRomanized = GetValue(BillingContact, cbt + "FirstnameRomanized"),
                Language = GetValue(BillingContact, cbt + "Language"),
                LanguageId = GetValue(BillingContact, cbt + "LanguageId"),
                Lastname = GetValue(BillingContact, cbt + "Lastname"),
                LastnameRomanized = GetValue(BillingContact, cbt + "LastnameRomanized"),
                CompanyRomanized = GetValue(BillingContact, cbt + "CompanyRomanized")
            };
        }

        /// <summary>
        /// Returns null when the child is absent and an empty string when it is present but empty,
        /// so the two cases stay distinguishable.
        /// </summary>
        private static string GetValue(XElement element, XName name)
        {
            if (element.Element(name) != null)
                return element.Element(name).Value;
            else return null;
        }

        /// <summary>
        /// Convert.ToDateTime parses in the current culture. An element that is present but empty
        /// or malformed throws FormatException rather than returning null.
        /// </summary>
        private static DateTime? GetDate(XElement element, XName name)
        {
            if (element.Element(name) != null)
                return Convert.ToDateTime(element.Element(name).Value);
            else return null;
        }

        /// <summary>
        /// Unlike the billing and licensee mappers, every field here is required, and a missing
        /// child throws NullReferenceException.
        /// </summary>
        private static DeliveryContact GetDeliveryContact(XElement DeliveryContact, XNamespace cbt)
        {
            if (DeliveryContact == null)
                return null;

            return new DeliveryContact
            {
                Language = DeliveryContact.Element(cbt + "Language").Value,
                LanguageId = DeliveryContact.Element(cbt + "LanguageId").Value,
                Firstname = DeliveryContact.Element(cbt + "Firstname").Value,
                Lastname = DeliveryContact.Element(cbt + "Lastname").Value,
                FirstnameRomanized = DeliveryContact.Element(cbt + "FirstnameRomanized").Value,
                LastnameRomanized = DeliveryContact.Element(cbt + "LastnameRomanized").Value,
                Street1 = DeliveryContact.Element(cbt + "Street1").Value,
                PostalCode = DeliveryContact.Element(cbt + "PostalCode").Value,
                City = DeliveryContact.Element(cbt + "City").Value,
                Country = DeliveryContact.Element(cbt + "Country").Value,
                CountryId = DeliveryContact.Element(cbt + "CountryId").Value,
                Email = DeliveryContact.Element(cbt + "Email").Value,
            };
        }

        /// <summary>
        /// Same optional mapping as GetBillingContact, but it also reads PostalCode and Street1 and
        /// does not read CompanyRomanized.
        /// </summary>
        private static LicenseeContact GetLicenseeContact(XElement LicenseeContact, XNamespace cbt)
        {
            if (LicenseeContact == null)
                return null;

            return new LicenseeContact
            {
                City = GetValue(LicenseeContact, cbt + "City"),
                Country = GetValue(LicenseeContact, cbt + "Country"),
                CountryId = GetValue(LicenseeContact, cbt + "CountryId"),
                Email = GetValue(LicenseeContact, cbt + "Email"),
                Firstname = GetValue(LicenseeContact, cbt + "Firstname"),
                FirstnameRomanized = GetValue(LicenseeContact, cbt + "FirstnameRomanized"),
                Language = GetValue(LicenseeContact, cbt + "Language"),
                LanguageId = GetValue(LicenseeContact, cbt + "LanguageId"),
                Lastname = GetValue(LicenseeContact, cbt + "Lastname"),
                LastnameRomanized = GetValue(LicenseeContact, cbt + "LastnameRomanized"),
                PostalCode = GetValue(LicenseeContact, cbt + "PostalCode"),
                Street1 = GetValue(LicenseeContact, cbt + "Street1"),
            };
        }

        /// <summary>
        /// All five payment fields are required children, and IsPurchaseOrder is copied as text,
        /// not converted.
        /// </summary>
        private static PaymentInfo GetPaymentInfo(XElement PaymentInfo, XNamespace cbt)
        {
            if (PaymentInfo == null)
                return null;

            return new PaymentInfo
            {
                Currency = PaymentInfo.Element(cbt + "Currency").Value,
                CurrencyId = PaymentInfo.Element(cbt + "CurrencyId").Value,
                IsPurchaseOrder = PaymentInfo.Element(cbt + "IsPurchaseOrder").Value,
                PaymentType = PaymentInfo.Element(cbt + "PaymentType").Value,
                PaymentTypeId = PaymentInfo.Element(cbt + "PaymentTypeId").Value
            };
        }
        #endregion
    }
}
