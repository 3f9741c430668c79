/*
 * Replaces personal data in a purchase notification with SHA-256 hashes, editing the XDocument in
 * place. Anonymize resolves the root namespace and the Purchase namespace from their first
 * namespace declarations. It then passes the name, address, phone, email and VAT fields of the
 * billing, delivery and licensee contacts, plus RemoteAddress, to HashElementValue.
 * HashElementValue overwrites each non-empty value with a lowercase hex digest.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CleverbridgeXMLHandler.XmlParser
{
    public class PaymentAnonymizer
    {
        public static void Anonymize(XDocument doc)
        {
            // Takes the first namespace declaration on the root as the document namespace. If the
            // root declares none, FirstOrDefault returns null and .Value throws
            // NullReferenceException. If a prefixed declaration comes first, its URI is used
            // instead of the default one.
            var xNamespace = XNamespace.Get(doc.Root.Attributes().Where(a => a.IsNamespaceDeclaration).FirstOrDefault().Value);

            var parentElement = doc.Root.Element(xNamespace + "Purchase");

            // Contact fields live in a second namespace declared on the Purchase element itself,
            // and it is resolved the same way.
            var nsCBT = XNamespace.Get(parentElement.Attributes().Where(a => a.IsNamespaceDeclaration).FirstOrDefault().Value);

            // Each of the three contact elements must exist or the chained Element call throws,
            // but missing fields inside a contact are fine because HashElementValue ignores null.
            var billingContactElement = parentElement.Element(nsCBT + "BillingContact");
            HashElementValue(billingContactElement.Element(nsCBT + "Firstname"));
            HashElementValue(billingContactElement.Element(nsCBT + "Lastname"));
            HashElementValue(billingContactElement.Element(nsCBT + "FirstnameRomanized"));
            HashElementValue(billingContactElement.Element(nsCBT + "LastnameRomanized"));
            HashElementValue(billingContactElement.Element(nsCBT + "Street1"));
            HashElementValue(billingContactElement.Element(nsCBT + "Phone1"));
            HashElementValue(billingContactElement.Element(nsCBT + "Email"));
            HashElementValue(billingContactElement.Element(nsCBT + "VatId"));

            var deliveryContactElement = parentElement.Element(nsCBT + "DeliveryContact");
            HashElementValue(deliveryContactElement.Element(nsCBT + "Firstname"));
            HashElementValue(deliveryContactElement.Element(nsCBT + "Lastname"));
            HashElementValue(deliveryContactElement.Element(nsCBT + "FirstnameRomanized"));
            HashElementValue(deliveryContactElement.Element(nsCBT + "LastnameRomanized"));
            HashElementValue(deliveryContactElement.Element(nsCBT + "Street1"));
            HashElementValue(deliveryContactElement.Element(nsCBT + "Phone1"));
            HashElementValue(deliveryContactElement.Element(nsCBT + "Email"));
            HashElementValue(deliveryContactElement.Element(nsCBT + "VatId"));

            var licenseeContactElement = parentElement.Element(nsCBT + "LicenseeContact");
            HashElementValue(licenseeContactElement.Element(nsCBT + "Firstname"));
            HashElementValue(licenseeContactElement.Element(nsCBT + "Lastname"));
            HashElementValue(licenseeContactElement.Element(nsCBT + "FirstnameRomanized"));
            HashElementValue(licenseeContactElement.Element(nsCBT + "LastnameRomanized"));
            HashElementValue(licenseeContactElement.Element(nsCBT + "Street1"));
            HashElementValue(licenseeContactElement.Element(nsCBT + "Phone1"));
            HashElementValue(licenseeContactElement.Element(nsCBT + "Email"));
            HashElementValue(licenseeContactElement.Element(nsCBT + "VatId"));

            HashElementValue(parentElement.Element(nsCBT + "RemoteAddress"));
        }

        /// <summary>
        /// The hash is deterministic and unsalted, so an identical value, such as the same email in
        /// two documents, always becomes the same 64-character string.
        /// </summary>
        private static void HashElementValue(XElement element)
        {
            if (element == null)
                return;

            // Value joins the text of all descendant nodes, so an element with child markup is
            // hashed as its combined text.
            var elementValue = element.Value;

            // Empty values are left untouched, so an empty element stays empty rather than
            // becoming the hash of an empty string.
            if (string.IsNullOrEmpty(elementValue))
                return;

            // BitConverter renders the 32 digest bytes as uppercase pairs joined by dashes;
            // removing the dashes and lowercasing gives 64 lowercase hex characters.
            var hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(elementValue))).Replace("-", string.Empty).ToLower();
            // SetValue replaces any child nodes of the element with the single hash text.
            element.SetValue(hash);
        }
    }
}
