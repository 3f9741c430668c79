/*
 * Turns Cleverbridge XML notifications into license, customer and payment records, and wraps the
 * Cleverbridge REST API for subscription changes. HandlePurchase tries each parser in turn (paid
 * order, recurring billing canceled or reinstated, refund), builds an instance around the parsed
 * Purchase, and routes it to a handler that updates or creates the license and then records a
 * Payment row holding the XML. Every instance method reads only the Purchase given to the
 * constructor, and most of them look only at its first item. The static REST helpers build request
 * objects, serialize them with JavaScriptSerializer and send them through GetFromCleverbridge or
 * PostToCleverbridge, which swap in a configured base URL and add Basic authentication.
 */
using DapperExtensions;
using LicenseBase;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using LicenseBase.JSON.Cleverbridge;
using OnlineBase;
using OnlineBase.Models;
using Postal;
using ALTALIXBase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using System.Web;
using System.Xml.Linq;
using CleverbridgeXMLHandler.Models.Purchase;
using CleverbridgeXMLHandler.XmlParser;


    namespace LicenseBase.Db.Action
    {
        /// <summary>
        /// Each instance wraps one parsed Purchase and is created only inside HandlePurchase; the
        /// REST methods are static and need no instance.
        /// </summary>
        public class CleverbridgeActionNew
        {
            /// <summary>
            /// Set once in the constructor and never replaced, so every handler called for a
            /// notification works on the same Purchase.
            /// </summary>
            private Purchase _purchase;

            public Purchase Purchase
            {
                get { return _purchase; }
            }

            /// <summary>
            /// Stores the purchase as given; nothing checks for null or for an empty Items list
            /// here, while later methods index Items[0].
            /// </summary>
            public CleverbridgeActionNew(Purchase purchase)
            {
                _purchase = purchase;
            }

            /// <summary>
            /// Entry point for one notification document. Only the first parser that returns a
            /// non-null Purchase decides the branch. A document that no parser accepts and that
            /// IsIgnoredType does not recognise throws, and that throw lands in the catch below
            /// like any other error.
            /// </summary>
            public static void HandlePurchase(XDocument xml)
            {
                try
                {
                    Purchase purchase;
                    // Null here means the document is not a paid order notification, so the other
                    // notification kinds are tried next.
                    purchase = XMLParser.ParsePaidOrderNotification(xml);
                    if (purchase != null)
                    {
                        CleverbridgeActionNew action = new CleverbridgeActionNew(purchase);
                        // Returns early when no item maps to an application with Handle set, so
                        // unrelated products leave nothing in the database.
                        if (!action.AnyItemToHandle()) return;

                        // A non-null license means the buyer is already linked; otherwise
                        // HandleUnknownLicense may create a customer and a license.
                        License license = action.GetRelatedLicense();
                        if (license != null)
                        {
                            action.HandleKnownLicense(license, xml);
                        }
                        else
                        {
                            action.HandleUnknownLicense(xml);
                        }

                    }
                    else
                    {
                        // Canceled and reinstated notifications share one path: both only add a
                        // payment row for the first item, with the PDF link cleared, and change
                        // nothing on the license.
                        purchase = XMLParser.ParseRecurringBillingCanceledNotification(xml);
                        if (purchase == null) purchase = XMLParser.ParseRecurringBillingReinstatedNotification(xml);
                        if (purchase != null)
                        {
                            CleverbridgeActionNew action = new CleverbridgeActionNew(purchase);
                            if (!action.AnyItemToHandle()) return;

                            License license = action.GetRelatedLicense();
                            if (license != null)
                            {
                                CleverbridgeActionNew new_action = new CleverbridgeActionNew(purchase);
                                new_action.CreatePayment(purchase.Items[0], license.Id, xml, false);
                            }
                            else
                            {
                                // Unlike the paid-order path, no customer or license is created
                                // for a cancel or reinstate; the exception is recorded by the
                                // catch block.
                                throw new NotImplementedException("Unknown license");
                            }

                        }
                        else
                        {
                            purchase = XMLParser.ParseRefundNotification(xml);
                            if (purchase != null)
                            {
                                CleverbridgeActionNew action = new CleverbridgeActionNew(purchase);
                                // A refund with no handled item falls through this if and returns
                                // without writing anything.
                                if (action.AnyItemToHandle())
                                {
                                    License license = action.GetRelatedLicense();
                                    if (license != null)
                                    {
                                        action.HandleRefund(license, xml);
                                    }
                                    else
                                    {
                                        throw new NotImplementedException("Unknown license");
                                    }
                                }
                                    
                            }
                            else if (!XMLParser.IsIgnoredType(xml))
                            {
                                // Notification kinds that IsIgnoredType accepts end here silently;
                                // any other unparsed document is treated as an error.
                                throw new NotImplementedException("Unknown xml type");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every exception from the branches above ends here and is not rethrown. A
                    // Payment with Amount "0", the current UTC time and the raw XML is inserted
                    // with no license id set, so the failed notification is kept. The error email
                    // then goes to the CleverbridgeErrorEmails setting and the exception is raised
                    // to Elmah. If the insert itself throws, the email and the Elmah signal are
                    // not reached.
                    Payment payment = new Payment();
                    payment.Date = DateTime.UtcNow;
                    payment.Xml = xml.ToString();
                    payment.Amount = "0";
                    LicenseContext.Current.Connection.Insert(payment);
                    MailAction.SendErrorEmail(Settings.GetSetting("CleverbridgeErrorEmails"), "An error has occured in the cleverbridge notify action.");
                    Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                }
            }

            /// <summary>
            /// Finds the license a notification belongs to, using InternalCustomer in up to three
            /// ways. When it parses as a Guid and a customer with that id exists, the license comes
            /// from that customer and the first item's application. Otherwise the value is looked
            /// up with LicenseAction.GetByCBId. As a last try, when it was a Guid with no matching
            /// customer, it is used as a license id. Returns null when all of these fail.
            /// </summary>
            private License GetRelatedLicense()
            {
                Guid g;
                bool customeridexist = false;

                if (Guid.TryParse(Purchase.InternalCustomer, out g))
                {
                    Customer customer = CustomerAction.Get(Purchase.InternalCustomer);
                    if (customer != null) return GetRelatedLicense(customer);
                    customeridexist = true;
                }

                // Reached both when InternalCustomer is not a Guid and when it is a Guid that
                // matched no customer.
                License license = LicenseAction.GetByCBId(Purchase.InternalCustomer);
                if (license != null) return license;
                // Example: InternalCustomer is a Guid string with no matching customer and
                // GetByCBId finds nothing; customeridexist is true, so LicenseAction.Get receives
                // g. When TryParse failed, this lookup is skipped and null is returned.
                if (customeridexist) license = LicenseAction.Get(g);
                
                return license;
            }

            /// <summary>
            /// Looks up the customer's license for the application mapped from the first item's
            /// product id. If there is none, it falls back to the application id that
            /// GetApplicationIdByDemoFor returns for it, the same id HandleRefund moves a license
            /// to. app is dereferenced without a null check, so a product with no mapped
            /// application throws here.
            /// </summary>
            private License GetRelatedLicense(Customer customer)
            {
                CBApplicationAction action = new CBApplicationAction(Purchase.Items[0].YourProductId);
                Application app = action.GetApplication();
                // The Applications enum value is a cast of the application's numeric id, so the
                // two must keep matching numbers.
                Applications a = (Applications)app.Id;

                License license = LicenseContext.Current.GetlicenseByCustomerAndApplication(customer.Id, a);
                if (license == null)
                {
                    a = (Applications)LicenseContext.Current.GetApplicationIdByDemoFor(app.Id);
                    license = LicenseContext.Current.GetlicenseByCustomerAndApplication(customer.Id, a);
                }

                return license;
            }


            /// <summary>
            /// Get customer related to a purchase if the customer does not have a license for the product in the purchase.
            /// </summary>
            private Customer GetRelatedCustomerWithNoLicense()
            {
                // Tries the Guid in InternalCustomer first, then the user registered under the
                // billing email. Only the exact application of the first item is checked, not its
                // demo, so a customer who holds just a demo license is still returned.
                Customer customer = null;
                Guid g;
                if (Guid.TryParse(Purchase.InternalCustomer, out g))
                {
                    customer = CustomerAction.Get(Purchase.InternalCustomer);
                }

                if (customer == null)
                {
                    // Fallback for buyers whose InternalCustomer is not a known customer id: an
                    // existing user account is matched by the billing contact's address.
                    DbUser user = UserAction.Get(Purchase.BillingContact.Email);
                    if (user != null)
                    {
                        customer = CustomerAction.Get(user.Customer_Id);
                    }
                }

                if (customer != null)
                {
                    CBApplicationAction action = new CBApplicationAction(Purchase.Items[0].YourProductId);
                    Applications app = (Applications)action.GetApplication().Id;

                    License license = LicenseContext.Current.GetlicenseByCustomerAndApplication(customer.Id, app);
                    // Returning null instead of the customer makes HandleUnknownLicense create a
                    // fresh customer rather than attach a second license for the same application.
                    if (license != null) return null;
                }

                return customer;

            }

            /// <summary>
            /// Applies a paid order to an existing license, using only the first item; nothing
            /// happens when that item's product has no application or the application's Handle flag
            /// is off. The license is changed and saved before CreatePayment records the payment
            /// against its id, and the reference and excess-user steps follow the save.
            /// </summary>
            private void HandleKnownLicense(License license, XDocument xml)
            {
                CBApplicationAction action = new CBApplicationAction(Purchase.Items[0].YourProductId);
                Application app = action.GetApplication();

                if (app != null && app.Handle)
                {
                    // Upgrade products keep the current expire date; only the count, application,
                    // key and flags change.
                    bool upgrade = action.CBApplication.Upgrade;

                    Applications a = (Applications)app.Id;

                    CustomerAction customer = new CustomerAction(license.Customer_Id);
                    // Pending invites for the customer are dropped on every handled purchase.
                    customer.DeleteAllInvites();

                    if (!upgrade)
                    {
                        license.ExpireDate = Purchase.Items[0].RecurringBilling.NextBillingDate.AddHours(2);  //Add 2 hours: the invoice date is in Danish time
                    }

                    // The new count comes from SubscriptionAction for the subscription id, not
                    // from the item's quantity. It must be set before the key below, because a
                    // generated key is built from it.
                    license.Count = new SubscriptionAction(Purchase.Items[0].RecurringBilling.SubscriptionId).GetNextCount();
                    // Also moves a license that sat on a demo application onto the purchased
                    // application.
                    license.ApplicationId = app.Id;

                    new LicenseAction(license).RemoveProperty(MultiPropertyType.MailsSent);


                    customer = new CustomerAction(license.Customer_Id);
                    customer.EnableFiles();
                    // Together with the MailsSent removal above, these calls re-enable the
                    // customer's files and reset its notified state to None on each handled
                    // purchase.
                    new CustomerAction(license.Customer_Id).UpdateNotified(CustomerNotifiedState.None);

                    license.Active = true;
                  
                    // A key delivered in the order wins; otherwise MWLicense generates one from
                    // the application number and the new count.
                    if (Purchase.Items[0].Deliveries != null && Purchase.Items[0].Deliveries.Key !=null)
                    {                  
                        license.Key = Purchase.Items[0].Deliveries.Key.KeyV;
                    }
                    else
                    {
                        license.Key = MWLicense.GenerateLicense((int)a, license.Count);
                    }
                    
                    // Writes all changes above in one update; until this line nothing on the
                    // license row itself has been saved.
                    LicenseContext.Current.Connection.Update(license);

                    // CreatePayment receives the same xml and anonymizes it before storing it.
                    CreatePayment(Purchase.Items[0], license.Id, xml);
                    new LicenseAction(license).AddCBReference(Purchase.InternalCustomer);
                    // Runs last, after the new count has been saved with the license.
                    new CustomerAction(license.Customer_Id).DisableExcessUsers();
                }
            }

            /// <summary>
            /// On a refund of a handled product, the license is moved to the demo application,
            /// expires at the current local time and gets the fixed key "DemoKey". A payment row
            /// with the refund XML and PDF link is then added. Invites, files and notified state
            /// are left as they are.
            /// </summary>
            private void HandleRefund(License license, XDocument xml)
            {
               
                CBApplicationAction action = new CBApplicationAction(Purchase.Items[0].YourProductId);
                Application app = action.GetApplication();

                if (app != null && app.Handle)
                {
                    int demoId = LicenseContext.Current.GetApplicationIdByDemoFor(app.Id);
                    license.ExpireDate = DateTime.Now;
                    license.ApplicationId = demoId;
                    license.Key = "DemoKey";


                    LicenseContext.Current.Connection.Update(license);

                    CreatePayment(Purchase.Items[0], license.Id, xml);
                }
            }

            /// <summary>
            /// Sums Quantity over every item whose product maps to a handled application, not just
            /// the first item. Example: items of quantity 5 (handled) and 2 (no application) give
            /// 5; an empty list gives 0.
            /// </summary>
            private int GetPurchasedCount()
            {
                int count = 0;
                foreach (Item item in Purchase.Items)
                {
                    CBApplicationAction action = new CBApplicationAction(item.YourProductId);
                    Application app = action.GetApplication();
                    if (app != null && app.Handle)
                    {
                        count += item.Quantity;
                    }
                }
                return count;
            }

            /// <summary>
            /// Handles a paid order when GetRelatedLicense found nothing. The customer comes from
            /// GetRelatedCustomerWithNoLicense or is created here; the license comes from that
            /// customer or is created here. HandleKnownLicense then fills it in, and a welcome mail
            /// goes out only to a customer created in this method.
            /// </summary>
            private void HandleUnknownLicense(XDocument xml)
            {
                Customer customer = GetRelatedCustomerWithNoLicense();
                bool customerexist = true;
                License license = null;

                if (customer == null)
                {
                    customerexist = false;
                    string name = Purchase.BillingContact.Email; //Company name
                    // The romanized company name replaces the email as customer name when present.
                    if (Purchase.BillingContact.CompanyRomanized != null) name = Purchase.BillingContact.CompanyRomanized;

                    // The new customer gets a fresh Guid and is read back by id, so the rest of
                    // the method works with the stored record.
                    customer = CustomerAction.Get(CustomerAction.CreateCustomer(name, null, false,  Guid.NewGuid()).Id);


                }
                else
                {
                    // This customer has no license for the purchased application, so a hit here
                    // comes from the demo fallback in GetRelatedLicense(Customer).
                    license = GetRelatedLicense(customer);
                }

                CBApplicationAction action = new CBApplicationAction(Purchase.Items[0].YourProductId);
                Application app = action.GetApplication();

                if (license == null)
                {
                    // A placeholder license with an empty key and count 1 is created and read
                    // back. HandleKnownLicense overwrites its key, count, expire date and
                    // application only when the first item's application is handled.
                    license = LicenseAction.Get(LicenseAction.CreateLicense("", app.Id, 1, DateTime.Now, customer.Id, false).Id);
                }

                HandleKnownLicense(license, xml);

                if (!customerexist)
                {
                    // The activation link carries the new customer's id and is mailed to the
                    // billing email, with an empty language id when the contact has none.
                    string ActivateCreateUrl = ALTALIXBase.ALTALIXSettings.MVOHardcodedRootUrl + "account/ActivateCB?customerid=" + customer.Id;
                    string languageid = "";
                    if (Purchase.BillingContact.LanguageId != null) languageid = Purchase.BillingContact.LanguageId;
                    MailAction.SendWelcomeCreateAfterCBPurchase(Purchase.BillingContact.Email, Purchase.BillingContact.FirstnameRomanized, ActivateCreateUrl, (Applications)license.ApplicationId, languageid);
                }
            }

            /// <summary>
            /// True as soon as one item maps to an application with Handle set; false for an empty
            /// Items list.
            /// </summary>
            private bool AnyItemToHandle()
            {
                foreach (Item item in Purchase.Items)
                {
                    CBApplicationAction action = new CBApplicationAction(item.YourProductId);
                    Application app = action.GetApplication();
                    if (app != null && app.Handle)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Builds and inserts one Payment row for a single item. Amount, subscription, next
            /// billing date and product come from that item, while NoUsers counts every handled
            /// item in the purchase. addpdf false, as used for cancel and reinstate notifications,
            /// leaves PdfUrl null.
            /// </summary>
            private void CreatePayment(Item item, Guid licenseid, XDocument xml, bool addpdf = true)
            {
                Payment payment = new Payment();
                // Hack for to correct total price
                payment.Amount = item.CustomerPrice.TotalTotalPrice.GrossPrice;
                payment.ChangePaymentSubscriptionUrl = item.RecurringBilling.ChangePaymentSubscriptionUrl;
                payment.Currency = Purchase.PaymentInfo.CurrencyId;
                // Overwritten below by PaymentArriveTime, so the stored date is the arrival time.
                payment.Date = Purchase.CreationTime;
                payment.License_Id = licenseid;
                payment.NextPaymentDate = item.RecurringBilling.NextBillingDate;
                payment.NoUsers = GetPurchasedCount();
                payment.PdfUrl = Purchase.CustomerPdfDocumentUrl;
                payment.SubscriptionId = item.RecurringBilling.SubscriptionId;
                payment.ProductId = item.ProductId;

                payment.Date = Purchase.PaymentArriveTime;


                if (!addpdf) payment.PdfUrl = null;

                // Personal data is stripped from the XML before it is serialized into the row.
                PaymentAnonymizer.Anonymize(xml);
                payment.Xml = xml.ToString();
                LicenseContext.Current.Connection.Insert(payment);
            }

            /// <summary>
            /// Runs over every stored payment: each XML string is parsed, anonymized and written
            /// back. A null or malformed Xml value makes XDocument.Parse throw, which stops the
            /// loop with earlier rows already updated.
            /// </summary>
            public static void AnonymizeExistingPayments()
            {
                var payments = LicenseContext.Current.GetPayments();
                foreach (var payment in payments)
                {
                    var paymentXDocument = XDocument.Parse(payment.Xml);
                    PaymentAnonymizer.Anonymize(paymentXDocument);
                    payment.Xml = paymentXDocument.ToString();
                    LicenseContext.Current.Connection.Update(payment);
                }
            }

            #region REST API

            /// <summary>
            /// Asks the REST API for a user session URL for the given target and returns the Url
            /// field of the reply.
            /// </summary>
            public static string GenerateUserSessionUrl(string targeturl)
            {
                CBJSONGenerateSURL request = new CBJSONGenerateSURL();
                request.TargetUrl = targeturl;
                string json = PostToCleverbridge("https://rest.cleverbridge.com/urlgenerator/generateusersessionurl", new JavaScriptSerializer().Serialize(request));

                CBJSONGenerateSURLResponse response = new JavaScriptSerializer().Deserialize<CBJSONGenerateSURLResponse>(json);
                return response.Url;
                
            }

            /// <summary>
            /// Re-parses the stored XML of the payment that GetPaymentByLicenseId returns. Returns
            /// null when there is no payment, and the parser's result, possibly null, when that XML
            /// is another notification kind.
            /// </summary>
            public static Purchase GetPurchaseByLicense(Guid licenseid)
            {
                Payment payment = LicenseContext.Current.GetPaymentByLicenseId(licenseid);
                if (payment == null) return null;
                return XMLParser.ParsePaidOrderNotification(XDocument.Parse(payment.Xml));
            }



            /// <summary>
            /// Each FirstCall and SecondCall pair differs only in GetCustomerPricePreviewOnly: the
            /// first asks for a price preview, the second sends the change for real. Downgrades go
            /// with AlignToCurrentInterval false, and a quantity below 1 is rejected before any
            /// request. Every request here targets running number 1.
            /// </summary>
            public static CBJSONUpdateSubscriptionItemResponse DecreaseLicenseFirstCall(string subscriptionid, string productid, int quantity)
            {
                if (quantity < 1) throw new Exception("Invalid value");

                AlignmentSettings alignmentsettings = new AlignmentSettings();
                alignmentsettings.AlignToCurrentInterval = false;
                alignmentsettings.GetCustomerPricePreviewOnly = true;

                CBJSONUpdateSubscriptionItemRequest request = new CBJSONUpdateSubscriptionItemRequest();
                request.AlignmentSettings = alignmentsettings;
                request.ProductId = productid;
                request.Quantity = quantity;
                request.RunningNumber = 1;
                request.SubscriptionId = subscriptionid;
                request.UpdateAction = UpdateAction.downgrade;

        

                string json = PostToCleverbridge("https://rest.cleverbridge.com/subscription/UpdateSubscriptionItem", new JavaScriptSerializer().Serialize(request));

                return new JavaScriptSerializer().Deserialize<CBJSONUpdateSubscriptionItemResponse>(json);
            }

            /// <summary>
            /// Same request as DecreaseLicenseFirstCall, but with preview-only off, so the
            /// downgrade is submitted rather than only priced.
            /// </summary>
            public static CBJSONUpdateSubscriptionItemResponse DecreaseLicenseSecondCall(string subscriptionid, string productid, int quantity)
            {
                if (quantity < 1) throw new Exception("Invalid value");

                AlignmentSettings alignmentsettings = new AlignmentSettings();
                alignmentsettings.AlignToCurrentInterval = false;
                alignmentsettings.GetCustomerPricePreviewOnly = false;

                CBJSONUpdateSubscriptionItemRequest request = new CBJSONUpdateSubscriptionItemRequest();
                request.AlignmentSettings = alignmentsettings;
                request.ProductId = productid;
                request.Quantity = quantity;
                request.RunningNumber = 1;
                request.SubscriptionId = subscriptionid;
                request.UpdateAction = UpdateAction.downgrade;

                string json = PostToCleverbridge("https://rest.cleverbridge.com/subscription/UpdateSubscriptionItem", new JavaScriptSerializer().Serialize(request));

                return new JavaScriptSerializer().Deserialize<CBJSONUpdateSubscriptionItemResponse>(json);
            }

            /// <summary>
            /// Adds an item with a coupon code through AddSubscriptionItem, aligned to the current
            /// interval, as a price preview. Unlike the decrease calls, the quantity is not
            /// checked.
            /// </summary>
            public static CBJSONUpdateSubscriptionItemResponse AddLicenseItemFirstCall(string subscriptionid, string productid, int quantity, string couponcode)
            {

                AlignmentSettings alignmentsettings = new AlignmentSettings();
                alignmentsettings.AlignToCurrentInterval = true;
                alignmentsettings.GetCustomerPricePreviewOnly = true;

                CBJSONUpdateSubscriptionItemRequest request = new CBJSONUpdateSubscriptionItemRequest();
                request.AlignmentSettings = alignmentsettings;
                request.ProductId = productid;
                request.Quantity = quantity;
                request.RunningNumber = 1;
                request.SubscriptionId = subscriptionid;
                request.UpdateAction = UpdateAction.upgrade;
                request.Couponcode = couponcode;

                string json = PostToCleverbridge("https://rest.cleverbridge.com/subscription/AddSubscriptionItem", new JavaScriptSerializer().Serialize(request));

                return new JavaScriptSerializer().Deserialize<CBJSONUpdateSubscriptionItemResponse>(json);
            }

            /// <summary>
            /// The submitting counterpart of AddLicenseItemFirstCall, with preview-only off.
            /// </summary>
            public static CBJSONUpdateSubscriptionItemResponse AddLicenseItemSecondCall(string subscriptionid, string productid, int quantity, string couponcode)
            {
                AlignmentSettings alignmentsettings = new AlignmentSettings();
                alignmentsettings.AlignToCurrentInterval = true;
                alignmentsettings.GetCustomerPricePreviewOnly = false;

                CBJSONUpdateSubscriptionItemRequest request = new CBJSONUpdateSubscriptionItemRequest();
                request.AlignmentSettings = alignmentsettings;
                request.ProductId = productid;
                request.Quantity = quantity;
                request.RunningNumber = 1;
                request.SubscriptionId = subscriptionid;
                request.UpdateAction = UpdateAction.upgrade;
                request.Couponcode = couponcode;

                string json = PostToCleverbridge("https://rest.cleverbridge.com/subscription/AddSubscriptionItem", new JavaScriptSerializer().Serialize(request));

                return new JavaScriptSerializer().Deserialize<CBJSONUpdateSubscriptionItemResponse>(json);
            }
            
            /// <summary>
            /// Upgrade through UpdateSubscriptionItem, aligned to the current interval, as a price
            /// preview only.
            /// </summary>
            public static CBJSONUpdateSubscriptionItemResponse IncreaseLicenseFirstCall(string subscriptionid, string productid, int quantity)
            {
                AlignmentSettings alignmentsettings = new AlignmentSettings();
                alignmentsettings.AlignToCurrentInterval = true;
                alignmentsettings.GetCustomerPricePreviewOnly = true;

                CBJSONUpdateSubscriptionItemRequest request = new CBJSONUpdateSubscriptionItemRequest();
                request.AlignmentSettings = alignmentsettings;
                request.ProductId = productid;
                request.Quantity = quantity;
                request.RunningNumber = 1;
                request.SubscriptionId = subscriptionid;
                request.UpdateAction = UpdateAction.upgrade;


                string json = PostToCleverbridge("https://rest.cleverbridge.com/subscription/UpdateSubscriptionItem", new JavaScriptSerializer().Serialize(request));

                return new JavaScriptSerializer().Deserialize<CBJSONUpdateSubscriptionItemResponse>(json);
            }

            /// <summary>
            /// Same upgrade as IncreaseLicenseFirstCall, submitted with preview-only off.
            /// </summary>
            public static CBJSONUpdateSubscriptionItemResponse IncreaseLicenseSecondCall(string subscriptionid, string productid, int quantity)
            {
                AlignmentSettings alignmentsettings = new AlignmentSettings();
                alignmentsettings.AlignToCurrentInterval = true;
                alignmentsettings.GetCustomerPricePreviewOnly = false;

                CBJSONUpdateSubscriptionItemRequest request = new CBJSONUpdateSubscriptionItemRequest();
                request.AlignmentSettings = alignmentsettings;
                request.ProductId = productid;
                request.Quantity = quantity;
                request.RunningNumber = 1;
                request.SubscriptionId = subscriptionid;
                request.UpdateAction = UpdateAction.upgrade;

                string json = PostToCleverbridge("https://rest.cleverbridge.com/subscription/UpdateSubscriptionItem", new JavaScriptSerializer().Serialize(request));

                return new JavaScriptSerializer().Deserialize<CBJSONUpdateSubscriptionItemResponse>(json);
            }

            /// <summary>
            /// Fetches the price of one product in one currency and returns the first entry of
            /// Products; an empty Products list throws. Both ids are appended to the query string
            /// as given.
            /// </summary>
            public static Product GetProductPrice(string currencyid, string productid)
            {
                string json = GetFromCleverbridge("https://rest.cleverbridge.com/product/getproductprice?currencyids=" + currencyid + "&productids=" + productid);
                return new JavaScriptSerializer().Deserialize<GetProductPrice>(json).Products[0];
            }

            /// <summary>
            /// Sends an upgrade with a fixed gross DKK price per unit, submitted at once with a
            /// mail generated.
            /// </summary>
            public static CBJSONUpdateSubscriptionItemResponse InstantPayment(string subscriptionid, string productid, int quantity)
            {
                AlignmentSettings alignmentsettings = new AlignmentSettings();
                alignmentsettings.AlignToCurrentInterval = true;
                alignmentsettings.GetCustomerPricePreviewOnly = false;

                CustomerPrice customerprice = new CustomerPrice();
                customerprice.CurrencyId = "DKK"; 
                customerprice.IsGross = true;
                // Integer division: quantity 3 gives 33, quantity 100 gives 1, and quantity 0
                // throws DivideByZeroException before any request is sent.
                customerprice.Value = 100/quantity;

                CBJSONUpdateSubscriptionItemRequest request = new CBJSONUpdateSubscriptionItemRequest();
                request.AlignmentSettings = alignmentsettings;
                request.ProductId = productid;
                request.Quantity = quantity;
                request.RunningNumber = 1;
                request.SubscriptionId = subscriptionid;
                request.UpdateAction = UpdateAction.upgrade;
                request.CustomerPrice = customerprice;
                request.GenerateMail = true;

                string json = PostToCleverbridge("https://rest.cleverbridge.com/subscription/UpdateSubscriptionItem", new JavaScriptSerializer().Serialize(request));

                return new JavaScriptSerializer().Deserialize<CBJSONUpdateSubscriptionItemResponse>(json);
            }

            /// <summary>
            /// Sets the next billing date of the subscription; the reply body is ignored.
            /// </summary>
            public static void UpdateNextBillingDate(string subscriptionid, DateTime date)
            {
                CBJSONUpdateNextBillingDate request = new CBJSONUpdateNextBillingDate();
                request.NextBillingDate = date;
                request.SubscriptionId = subscriptionid;

                PostToCleverbridge("https://rest.cleverbridge.com/subscription/UpdateNextBillingDate", new JavaScriptSerializer().Serialize(request));
            }

            /// <summary>
            /// Deactivates exactly the given running numbers without a mail; CancelSubscription
            /// instead collects the current items itself and does send one.
            /// </summary>
            public static void DeactivateSubscriptionItem(string subscriptionid, List<int> items)
            {
                CBJSONCancelSubscription request = new CBJSONCancelSubscription();
                request.GenerateMail = false;
                request.Items = items;
                request.SubscriptionId = subscriptionid;

                PostToCleverbridge("https://rest.cleverbridge.com/subscription/DeactivateSubscriptionItems", new JavaScriptSerializer().Serialize(request));
            }


            

            /// <summary>
            /// Reads the subscription first and returns without a request when it is already
            /// canceled. Otherwise every item with IsCurrent true is deactivated and a mail is
            /// generated. If no item is current, the request still goes out with an empty list.
            /// </summary>
            public static void CancelSubscription(string subscriptionid)
            {

                CleverbridgeXMLHandler.Models.GetSubscriptionResponse.Subscription sub = GetSubscription(subscriptionid);

                if (sub.Subscriptionstatus == CleverbridgeXMLHandler.Models.GetSubscriptionResponse.Subscriptionstatus.Canceled) return;

                List<int> items = new List<int>();
                foreach (Item item in sub.Items)
                {
                    if (item.IsCurrent == true)
                    {
                        items.Add(item.RunningNo);

                    }

                }

                CBJSONCancelSubscription request = new CBJSONCancelSubscription();            
                   request.GenerateMail = true;            
                   request.Items = items;            
                   request.SubscriptionId = subscriptionid;


                PostToCleverbridge("https://rest.cleverbridge.com/subscription/DeactivateSubscriptionItems", new JavaScriptSerializer().Serialize(request));
            }

            /// <summary>
            /// Passes the buyer's IP address and a cart URL to the cart preview endpoint and
            /// returns the parsed reply.
            /// </summary>
            public static CBJSONGenerateCartPreviewResponse GenerateCartPreview(string ipaddress, string carturl)
            {
                string url = "https://rest.cleverbridge.com/cart/generatecartpreview";

                CBJSONGenerateCartPreviewRequest request = new CBJSONGenerateCartPreviewRequest();
                request.RemoteAddress = ipaddress;
                request.ShoppingCartUrl = carturl;

                string json = PostToCleverbridge(url, new JavaScriptSerializer().Serialize(request));
                return new JavaScriptSerializer().Deserialize<CBJSONGenerateCartPreviewResponse>(json);
            }



            /// <summary>
            /// Reinstates current items, skipping products whose CBApplication is marked Upgrade;
            /// the request reuses the cancel payload type, with a mail generated. Unlike
            /// CancelSubscription, the subscription status is not checked first.
            /// </summary>
            public static void ActivateSubscription(string subscriptionid)
            {
                CleverbridgeXMLHandler.Models.GetSubscriptionResponse.Subscription sub = GetSubscription(subscriptionid);

                List<int> items = new List<int>();
                foreach (Item item in sub.Items)
                {
                    if (item.IsCurrent == true && new CBApplicationAction(item.ProductId).CBApplication.Upgrade == false)
                    {
                        items.Add(item.RunningNo);
                    }
                }

                CBJSONCancelSubscription request = new CBJSONCancelSubscription();
                request.GenerateMail = true;
                request.Items = items;
                request.SubscriptionId = subscriptionid;


                PostToCleverbridge("https://rest.cleverbridge.com/subscription/ReinstateSubscriptionItems", new JavaScriptSerializer().Serialize(request));
            }

            /// <summary>
            /// GETs the subscription and unwraps the Subscription field of the response.
            /// </summary>
            public static CleverbridgeXMLHandler.Models.GetSubscriptionResponse.Subscription GetSubscription(string subscriptionid)
            {
                string json = GetFromCleverbridge("https://rest.cleverbridge.com/subscription/getsubscription?subscriptionid=" + subscriptionid);
                return new JavaScriptSerializer().Deserialize<CleverbridgeXMLHandler.Models.GetSubscriptionResponse.GetSubscriptionResponse>(json).Subscription;
            }


            /// <summary>
            /// Aligns the secondary subscription to the primary one at the current interval,
            /// submitted at once with a mail.
            /// </summary>
            public static void AlignSubscriptions(string PrimarySubscriptionId, string SecondarySubscriptionId)
            {
                string url = "https://rest.cleverbridge.com/subscription/AlignSubscriptions";

                AlignmentSettings alignmentsettings = new AlignmentSettings();
                alignmentsettings.AlignToCurrentInterval = true;
                alignmentsettings.GetCustomerPricePreviewOnly = false;

                CBJSONAlignSubscriptions request = new CBJSONAlignSubscriptions();
                request.PrimarySubscriptionId = PrimarySubscriptionId;
                request.SecondarySubscriptionId = SecondarySubscriptionId;
                request.GenerateMail = true;
                request.AlignmentSettings = alignmentsettings;

                PostToCleverbridge(url, new JavaScriptSerializer().Serialize(request));
            }

            /// <summary>
            /// Sets a gross price on running number 1 of the subscription; no product id or
            /// quantity is sent, and no mail is generated.
            /// </summary>
            public static void UpdateSubscriptionItemPrice(string subscriptionid, string currency, decimal value)
            {
                string url = "https://rest.cleverbridge.com/subscription/updatesubscriptionitemprice";

                //Data
                AlignmentSettings alignmentsettings = new AlignmentSettings();
                alignmentsettings.AlignToCurrentInterval = false;
                alignmentsettings.GetCustomerPricePreviewOnly = false;

                CustomerPrice customerprice = new CustomerPrice();
                customerprice.CurrencyId = currency;
                customerprice.IsGross = true;
                customerprice.Value = value;

                CBJSONUpdateSubscriptionItemRequest request = new CBJSONUpdateSubscriptionItemRequest();
                request.AlignmentSettings = alignmentsettings;
                request.RunningNumber = 1;
                request.SubscriptionId = subscriptionid;
                request.UpdateAction = UpdateAction.upgrade;
                request.CustomerPrice = customerprice;
                request.GenerateMail = false;

                PostToCleverbridge(url, new JavaScriptSerializer().Serialize(request));
            }

            /// <summary>
            /// Issues an authenticated GET and returns the body as a string. The default base URL
            /// is replaced by the CleverbridgeRestUrl setting when that setting is non-null, so
            /// configuration can redirect every endpoint in this class.
            /// </summary>
            private static string GetFromCleverbridge(string url)
            {
                url = url.Replace("https://rest.cleverbridge.com/", Settings.GetSetting("CleverbridgeRestUrl") ?? "https://rest.cleverbridge.com/");
                // ServicePointManager is process-wide, so this also sets TLS 1.2 for other
                // connections the application makes through it.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Accept = "application/json";

                string username = Settings.GetSetting("Cleverbridgeusername");
                string password = Settings.GetSetting("Cleverbridgepassword");

                // Basic authentication: "user:pass" is turned into bytes with Encoding.Default
                // before Base64, so non-ASCII credentials depend on the machine's code page.
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(username + ":" + password));

                // GetResponse throws WebException for error status codes, so callers see a failed
                // reply as an exception rather than as a JSON body.
                WebResponse response = request.GetResponse();
                // The status description is only written to the console.
                Console.WriteLine(((HttpWebResponse)response).StatusDescription);
                System.IO.Stream dataStream = response.GetResponseStream();
                System.IO.StreamReader reader = new System.IO.StreamReader(dataStream);
                string json = reader.ReadToEnd();
                reader.Close();
                dataStream.Close();
                response.Close();

                return json;
            }


            /// <summary>
            /// Works like GetFromCleverbridge, but sends the JSON body by POST and returns the
            /// response body unparsed.
            /// </summary>
            private static string PostToCleverbridge(string url, string json)
            {
                url = url.Replace("https://rest.cleverbridge.com/", Settings.GetSetting("CleverbridgeRestUrl") ?? "https://rest.cleverbridge.com/");
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";

                string jsonString = json;
                var byteArray = System.Text.Encoding.UTF8.GetBytes(jsonString);
                request.ContentType = "application/json; charset=utf-8";
                request.Accept = "application/json";
                // ContentLength is the UTF-8 byte count, not the string length: a body containing
                // "é" is one byte longer than its character count, and writing a different number
                // of bytes than declared makes the request fail.
                request.ContentLength = byteArray.Length;

                string username = Settings.GetSetting("Cleverbridgeusername");
                string password = Settings.GetSetting("Cleverbridgepassword");

                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(username + ":" + password));

                // The body must be fully written and the stream closed before GetResponse sends
                // the request.
                Stream dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();

                WebResponse response = request.GetResponse();
                Console.WriteLine(((HttpWebResponse)response).StatusDescription);
                System.IO.Stream responsedataStream = response.GetResponseStream();
                System.IO.StreamReader reader = new System.IO.StreamReader(responsedataStream);
                string responsejson = reader.ReadToEnd();
                reader.Close();
                responsedataStream.Close();
                response.Close();

                return responsejson;
            }

            #endregion
        }
    }
