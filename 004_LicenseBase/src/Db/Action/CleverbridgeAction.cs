/*
 * Handles payment-service notifications and calls the service's REST subscription API for
 * licensing. HandlePurchase parses an incoming XML notification as a paid order, a
 * recurring-billing cancel or reinstate, or a refund, and wraps the purchase in an instance. When
 * at least one item maps to a handled application, it creates or updates the customer's license
 * and stores a Payment row that carries the raw XML. The static subscription helpers build JSON
 * requests, send them through PostToCleverbridge or GetFromCleverbridge with Basic credentials
 * read from shared settings, and deserialize the replies. Several helpers come in pairs, a preview
 * call and an applying call, that differ only in GetCustomerPricePreviewOnly.
 */
using CleverbridgeXMLHandler.XmlParser;
using LicenseBase.Db.Model;
using LicenseBase.JSON.Cleverbridge;
using MWAuth;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using OnlineBase;
using System.Xml.Linq;
using CleverbridgeXMLHandler.Models;
using System.Linq;
using DapperExtensions;



namespace LicenseBase.Db.Action
{
    public class CleverbridgeAction
    {
        /// <summary>
        /// The parsed notification this instance acts on; the instance methods read only its first
        /// item, except AnyItemToHandle and GetPurchasedCount, which loop over all items.
        /// </summary>
        private CleverbridgeXMLHandler.Models.Purchase.Purchase _purchase;

        public CleverbridgeXMLHandler.Models.Purchase.Purchase Purchase
        {
            get { return _purchase; }
        }

        public CleverbridgeAction(CleverbridgeXMLHandler.Models.Purchase.Purchase purchase)
        {
            _purchase = purchase;
        }

        /// <summary>
        /// Entry point for one notification document. The parsers are tried in a fixed order: paid
        /// order, recurring-billing canceled, reinstated, then refund. A document that none of them
        /// accept must be an ignored type, or it fails with "Unknown xml type". Every exception
        /// raised inside is caught and not rethrown, so the caller sees a normal return either way.
        /// </summary>
        public static void HandlePurchase(XDocument xml)
        {
           try
	        {
                // A null result means the document is not a paid order, and the later parsers are
                // tried.
                var purchase = XMLParser.ParsePaidOrderNotification(xml);

                // Paid order: an existing customer gets its license updated and then has excess
                // users disabled; an unknown customer gets a new customer, a new license and a
                // welcome mail.
                if (purchase != null)
                {
                    CleverbridgeAction cbAction = new CleverbridgeAction(purchase);

                    // Purchases whose items all map to no application, or to applications with
                    // Handle off, are dropped here without any database write.
                    if (!cbAction.AnyItemToHandle())
                    {
                        return;
                    }

                    Customer customer = CustomerAction.Get(purchase.InternalCustomer);
                    if (customer != null)
                    {
                        cbAction.HandleKnownCustomer(customer, xml);
                        CustomerAction customeraction = new CustomerAction(customer);
                        customeraction.DisableExcessUsers();
                    }
                    else
                    {
                        cbAction.HandleUnknownCustomer(xml);
                    }
                }
                else
                {
                    // Cancel and reinstate notifications are handled the same way: the license is
                    // found by the first item's subscription id, and only a Payment row is
                    // recorded, with no change to the license itself.
                    purchase = XMLParser.ParseRecurringBillingCanceledNotification(xml);

                    if (purchase == null)
                    {
                        purchase = XMLParser.ParseRecurringBillingReinstatedNotification(xml);
                    }

                    if (purchase != null)
                    {
                        CleverbridgeAction cbAction = new CleverbridgeAction(purchase);

                        if (!cbAction.AnyItemToHandle())
                        {
                            return;
                        }

                        Customer customer = null;
                        customer = CustomerAction.Get(purchase.InternalCustomer);
                        if (customer != null)
                        {
                            License lic = LicenseContext.Current.GetLicenseBySubscriptionId(purchase.Items[0].RecurringBilling.SubscriptionId);
                            // With addpdf false, the payment is stored without a PDF URL.
                            new CleverbridgeAction(purchase).CreatePayment(purchase.Items[0], lic.Id, xml, false);
                        }
                        else
                        {
                            throw new NotImplementedException("Unknown customer");
                        }
                        
                    }
                    else
                    {
                        // Refunds need a known customer; an unknown one throws, which lands in the
                        // catch below.
                        purchase = XMLParser.ParseRefundNotification(xml);
                        if (purchase != null)
                        {
                            CleverbridgeAction cbAction = new CleverbridgeAction(purchase);
                            if (cbAction.AnyItemToHandle())
                            {
                                Customer customer = CustomerAction.Get(purchase.InternalCustomer);
                                if (customer == null)
                                {
                                    throw new NotImplementedException("Unknown customer");
                                }
                                cbAction.HandleRefund(customer, xml);
                            }
                        }
                        else if (!XMLParser.IsIgnoredType(xml))
                        {
                            // This exception is also caught below, so an unrecognized document
                            // ends up as a zero-amount Payment row and an error mail.
                            throw new NotImplementedException("Unknown xml type");
                        }

                    }
                    
                }
            }
           catch (Exception Ex)
           {
               // Failure record: the raw XML is kept in a Payment with Amount "0", the current UTC
               // time and no License_Id set.
               Payment payment = new Payment()
               {
                   Date = DateTime.UtcNow,
                   Xml = xml.ToString(),
                   Amount = "0"
               };

               LicenseContext.Current.Connection.Insert(payment);



               // The recipients come from the CleverbridgeErrorEmails shared setting; the
               // exception itself goes to Elmah through the current HTTP context, so this path
               // expects to run inside a request.
               var errorEMail = SharedWorkspaceConfiguration.GetSetting("CleverbridgeErrorEmails");

               MailAction.SendCleverbridgeErrorEmail(errorEMail);
               Elmah.ErrorSignal.FromCurrentContext().Raise(Ex);
           }
        }

        /// <summary>
        /// Applies a paid order to a customer that already exists. The license is looked up for the
        /// purchased application, then for that application's demo application, and is created
        /// blank only if both lookups miss, so an existing demo license is converted in place.
        /// Nothing happens when the first item's application is unknown or not handled.
        /// </summary>
        private void HandleKnownCustomer(Customer customer, XDocument xml)
        {
            // Only the first item decides which application and license are touched, even when the
            // order has several items.
            CBApplicationAction cbAction = new CBApplicationAction(Purchase.Items[0].YourProductId);

            Application application = cbAction.GetApplication();

            // Upgrade products keep their current expire date; only the count, key, application
            // and active flag change below.
            if (application != null && application.Handle)
            {
                bool upgrade = cbAction.CBApplication.Upgrade;

                OnlineBase.Models.Applications types = (OnlineBase.Models.Applications)application.Id;
                License lic = LicenseContext.Current.GetlicenseByCustomerAndApplication(customer.Id, types);

                if (lic == null)
                {
                    var demoAppId = LicenseContext.Current.GetApplicationIdByDemoFor(application.Id);
                    types = (OnlineBase.Models.Applications)demoAppId;
                    lic = LicenseContext.Current.GetlicenseByCustomerAndApplication(customer.Id, types);
                }

                if (lic == null)
                {
                    // The empty key and zero count are placeholders that are overwritten below;
                    // the null expire date is also overwritten unless the product is an upgrade.
                    var jsonLic = LicenseAction.CreateLicense("", application.Id, 0, null, customer.Id, false);
                    lic = new LicenseAction(jsonLic.Id).License;
                }

                //brugeren er købt og mailen skal derfor stoppes.
                CustomerAction cusaction = new CustomerAction(customer);

                // Pending invites for this customer are removed once the order is paid.
                cusaction.DeleteAllInvites();

               

                if (!upgrade)
                {
                    // Two hours are added to the next billing date; for example, a next billing
                    // time of 00:00 gives an expiry at 02:00 the same day.
                    lic.ExpireDate = Purchase.Items[0].RecurringBilling.NextBillingDate.AddHours(2);
                }
                // The count is taken from the subscription, not from the item's Quantity.
                lic.Count = new SubscriptionAction(Purchase.Items[0].RecurringBilling.SubscriptionId).GetNextCount();
                // Setting the purchased application here is what turns a demo license found above
                // into a full one.
                lic.ApplicationId = application.Id;
                // Clearing MailsSent and setting the Has_payed notification flag are written
                // through their own actions, not by the Update of lic below.
                new LicenseAction(lic).RemoveProperty(MultiPropertyType.MailsSent);
                new CustomerAction(customer).UpdateNotified((int) LicenseCustomerNotifiedType.Has_payed);
                lic.Active = true;
                // A key delivered with the order takes priority; otherwise a key is generated from
                // the application id and the count.
                if (Purchase.Items[0].Deliveries != null && Purchase.Items[0].Deliveries.Key != null)
                {
                    lic.Key = Purchase.Items[0].Deliveries.Key.KeyV;
                }
                else
                {
                    lic.Key = MWAuth.MWLicense.GenerateLicense((int)types,lic.Count);
                }
                // The license row is updated before the Payment row that points at lic.Id is
                // inserted.
                LicenseContext.Current.Connection.Update(lic);
                CreatePayment(Purchase.Items[0], lic.Id,xml);
            }
        }

        /// <summary>
        /// Reverts a refunded purchase. The customer's license for the purchased application is
        /// moved to the demo application, set to expire at the current local time and given the
        /// fixed key "DemoKey", and the refund is stored as a Payment. Nothing happens when the
        /// application is unknown or not handled.
        /// </summary>
        private void HandleRefund(Customer customer, XDocument xml)
        {
            CBApplicationAction cbAction = new CBApplicationAction(Purchase.Items[0].YourProductId);

            Application application = cbAction.GetApplication();
            if (application != null && application.Handle)
            {
                OnlineBase.Models.Applications types = (OnlineBase.Models.Applications)application.Id;
                License lic = LicenseContext.Current.GetlicenseByCustomerAndApplication(customer.Id, types);
                
                // The demo application id is looked up from the purchased application's id.
                int demoAppId = LicenseContext.Current.GetApplicationIdByDemoFor(application.Id);

                lic.ExpireDate = DateTime.Now;
                lic.ApplicationId = demoAppId;
                lic.Key = "DemoKey";
                LicenseContext.Current.Connection.Update(lic);
                
                CreatePayment(Purchase.Items[0], lic.Id, xml);
            }
        }

        /// <summary>
        /// Sums Quantity over all items whose application is known and handled; for example, items
        /// of 3 handled seats and 2 unhandled seats give 3, and an order with no handled item gives
        /// 0.
        /// </summary>
        private int GetPurchasedCount()
        {

            int prcount = 0;

            foreach (var item in Purchase.Items)
            {
                CBApplicationAction cbAction = new CBApplicationAction(item.YourProductId);

                Application application = cbAction.GetApplication();

                if (application != null && application.Handle)
                {
                    prcount = prcount + item.Quantity;
                }
            
            }

            return prcount;

        }

        /// <summary>
        /// Creates the customer, license and Payment for a paid order from someone not yet known,
        /// then mails an activation link. The new customer takes the notification's
        /// InternalCustomer value as its Guid, so a value that is not a Guid string throws
        /// FormatException and ends in the catch of HandlePurchase.
        /// </summary>
        private void HandleUnknownCustomer(XDocument xml)
        {
            CBApplicationAction cbAction = new CBApplicationAction(Purchase.Items[0].YourProductId);

            Application application = cbAction.GetApplication();

            string email = Purchase.BillingContact.Email;
            // A non-null romanized company name replaces the billing e-mail as the first argument
            // to CreateCustomer, while the welcome mail below still goes to the billing e-mail.
            if (Purchase.BillingContact.CompanyRomanized != null)
            {
                email = Purchase.BillingContact.CompanyRomanized;
            }

            LicenseBase.JSON.JSONCustomer jsoncustomer = CustomerAction.CreateCustomer(email, null, false, new Guid(Purchase.InternalCustomer));

            // The subscription's next count drives both the generated key and the license count.
            int subscriptioncount = new SubscriptionAction(Purchase.Items[0].RecurringBilling.SubscriptionId).GetNextCount();

            //Check if contain Key element
            string key;
            if (Purchase.Items[0].Deliveries != null && Purchase.Items[0].Deliveries.Key != null)
            {
                key = Purchase.Items[0].Deliveries.Key.KeyV;
            }
            else
            {
                key = MWAuth.MWLicense.GenerateLicense(application.Id, subscriptioncount);
            }

            // The same two-hour margin over the next billing date is applied as for a known
            // customer.
            DateTime expireDate = Purchase.Items[0].RecurringBilling.NextBillingDate.AddHours(2);

            LicenseBase.JSON.JSONLicense jsonlicense = LicenseAction.CreateLicense(key,
                                                                           application.Id,
                                                                           subscriptioncount,
                                                                           expireDate,
                                                                           jsoncustomer.Id, 
                                                                           false);

            CreatePayment(Purchase.Items[0], jsonlicense.Id, xml);

            // The link carries the new customer's id to the account ActivateCB page under the
            // configured root URL.
            string linkUrl = Settings.MVOHardcodedRootUrl + "account/ActivateCB?customerid=" + jsoncustomer.Id;

            // An absent language id leaves the culture as an empty string.
            string culture = "";
            if (Purchase.BillingContact.LanguageId != null)
            {
                culture = Purchase.BillingContact.LanguageId; 
            }
            MailAction.SendWelcomeCreateAfterCBPurchase(Purchase.BillingContact.Email,
                                                        Purchase.BillingContact.FirstnameRomanized,
                                                        linkUrl,
                                                        (OnlineBase.Models.Applications) application.Id,culture);
        }

        /// <summary>
        /// Stops at the first item whose product maps to a known application with Handle set; an
        /// order with no items returns false.
        /// </summary>
        private bool AnyItemToHandle()
        {
            foreach (var item in Purchase.Items)
            {
                CBApplicationAction cbAction = new CBApplicationAction(item.YourProductId);

                Application application = cbAction.GetApplication();

                if (application != null && application.Handle)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Inserts one Payment for item under licenseid. The amount, subscription data and product
        /// id come from item, while the currency, dates, PDF link and user count come from the
        /// whole purchase. NoUsers is the handled quantity over all items, not just this one.
        /// </summary>
        private void CreatePayment(CleverbridgeXMLHandler.Models.Purchase.Item item, Guid licenseid, XDocument xml, bool addpdf = true)
        {
            Payment payment = new Payment()
            {
                Amount = item.CustomerPrice.TotalTotalPrice.GrossPrice,
                ChangePaymentSubscriptionUrl = item.RecurringBilling.ChangePaymentSubscriptionUrl,
                Currency = Purchase.PaymentInfo.CurrencyId,
                Date = Purchase.CreationTime,
                License_Id = licenseid,
                NextPaymentDate = item.RecurringBilling.NextBillingDate,
                NoUsers = GetPurchasedCount(),
                PdfUrl = Purchase.CustomerPdfDocumentUrl,
                SubscriptionId = item.RecurringBilling.SubscriptionId,
                Xml = xml.ToString(),
                ProductId = item.ProductId
            };

            // When the payment arrival time is present, it replaces the creation time as the
            // payment date.
            if (Purchase.PaymentArriveTime != null)
            {
                payment.Date = Purchase.PaymentArriveTime;
            }
            // Cancel and reinstate notifications pass false here, so their rows carry no PDF link.
            if (!addpdf)
            {
                payment.PdfUrl = null;
            }
            LicenseContext.Current.Connection.Insert(payment);
        }

        /// <summary>
        /// Asks the service for a user-session URL that leads to targeturl and returns the Url
        /// field of the JSON reply.
        /// </summary>
        public static string GenerateUserSessionUrl(string targeturl)
        {
            LicenseBase.JSON.Cleverbridge.CBJSONGenerateSURL jsonData = new CBJSONGenerateSURL() { TargetUrl = targeturl};

            JavaScriptSerializer ser2 = new JavaScriptSerializer();

            string data2 = PostToCleverbridge("https://rest.cleverbridge.com/urlgenerator/generateusersessionurl", ser2.Serialize(jsonData));

            CBJSONGenerateSURLResponse returnvalues = ser2.Deserialize<CBJSONGenerateSURLResponse>(data2);

            

            return returnvalues.Url;
        }

        /// <summary>
        /// Må kun bruges når antallet af produkter skal mindskes.
        /// </summary>
        public static CBJSONUpdateSubscriptionItemResponse DecreaseLicenseFirstCall(string subscriptionid, string productid,int quantity)
        {
            // Zero and negative quantities are rejected before any request is made.
            if (quantity < 1)
            {
                throw new Exception("Invalid value");
            }

            // This first call only previews the customer price; DecreaseLicenseSecondCall sends
            // the same downgrade with the preview flag false to apply it. Neither call aligns to
            // the current interval.
            AlignmentSettings aligSettings = new AlignmentSettings()
            {
                AlignToCurrentInterval = false,
                GetCustomerPricePreviewOnly = true
            };

            CBJSONUpdateSubscriptionItemRequest jsonData = new CBJSONUpdateSubscriptionItemRequest()
            {
                AlignmentSettings = aligSettings,
                ProductId = productid,
                Quantity = quantity,
                RunningNumber = 1,
                SubscriptionId = subscriptionid,
                UpdateAction = UpdateAction.downgrade
            };
            
            JavaScriptSerializer ser2 = new JavaScriptSerializer();

            string data2 = PostToCleverbridge("https://rest.cleverbridge.com/subscription/UpdateSubscriptionItem", ser2.Serialize(jsonData));

            CBJSONUpdateSubscriptionItemResponse returnvalues = ser2.Deserialize<CBJSONUpdateSubscriptionItemResponse>(data2);

            return returnvalues;
        }

        /// <summary>
        /// Må kun bruges når antallet af produkter skal mindskes.
        /// </summary>
        public static CBJSONUpdateSubscriptionItemResponse DecreaseLicenseSecondCall(string subscriptionid, string productid, int quantity)
        {
            if (quantity < 1)
            {
                throw new Exception("Invalid value");
            }

            // Identical to the first call, except that the change is applied rather than
            // previewed.
            AlignmentSettings aligSettings = new AlignmentSettings()
            {
                AlignToCurrentInterval = false,
                GetCustomerPricePreviewOnly = false
            };

            CBJSONUpdateSubscriptionItemRequest jsonData = new CBJSONUpdateSubscriptionItemRequest()
            {
                AlignmentSettings = aligSettings,
                ProductId = productid,
                Quantity = quantity,
                RunningNumber = 1,
                SubscriptionId = subscriptionid,
                UpdateAction = UpdateAction.downgrade
            };

            JavaScriptSerializer ser2 = new JavaScriptSerializer();

            string data2 = PostToCleverbridge("https://rest.cleverbridge.com/subscription/UpdateSubscriptionItem", ser2.Serialize(jsonData));

            CBJSONUpdateSubscriptionItemResponse returnvalues = ser2.Deserialize<CBJSONUpdateSubscriptionItemResponse>(data2);

            return returnvalues;
        }

        /// <summary>
        /// Previews adding a product item, with an optional coupon code, to the subscription,
        /// aligned to the current billing interval; quantity is not range-checked here.
        /// AddLicenseItemSecondCall is the applying counterpart.
        /// </summary>
        public static CBJSONUpdateSubscriptionItemResponse AddLicenseItemFirstCall(string subscriptionid, string productid, int quantity, string couponcode)
        {
            AlignmentSettings aligSettings = new AlignmentSettings()
            {
                AlignToCurrentInterval = true,
                GetCustomerPricePreviewOnly = true
            };

            CBJSONUpdateSubscriptionItemRequest jsonData = new CBJSONUpdateSubscriptionItemRequest()
            {
                AlignmentSettings = aligSettings,
                ProductId = productid,
                Quantity = quantity,
                RunningNumber = 1,
                SubscriptionId = subscriptionid,
                UpdateAction = UpdateAction.upgrade,
                Couponcode = couponcode
            };

            JavaScriptSerializer ser2 = new JavaScriptSerializer();

            string data2 = PostToCleverbridge("https://rest.cleverbridge.com/subscription/AddSubscriptionItem", ser2.Serialize(jsonData));

            CBJSONUpdateSubscriptionItemResponse returnvalues = ser2.Deserialize<CBJSONUpdateSubscriptionItemResponse>(data2);

            return returnvalues;
        }

        /// <summary>
        /// Same request as AddLicenseItemFirstCall, but with the preview flag false, so the change
        /// is applied.
        /// </summary>
        public static CBJSONUpdateSubscriptionItemResponse AddLicenseItemSecondCall(string subscriptionid, string productid, int quantity, string couponcode)
        {
            AlignmentSettings aligSettings = new AlignmentSettings()
            {
                AlignToCurrentInterval = true,
                GetCustomerPricePreviewOnly = false
            };

            CBJSONUpdateSubscriptionItemRequest jsonData = new CBJSONUpdateSubscriptionItemRequest()
            {
                AlignmentSettings = aligSettings,
                ProductId = productid,
                Quantity = quantity,
                RunningNumber = 1,
                SubscriptionId = subscriptionid,
                UpdateAction = UpdateAction.upgrade,
                Couponcode = couponcode
            };

            JavaScriptSerializer ser2 = new JavaScriptSerializer();

            string data2 = PostToCleverbridge("https://rest.cleverbridge.com/subscription/AddSubscriptionItem", ser2.Serialize(jsonData));

            CBJSONUpdateSubscriptionItemResponse returnvalues = ser2.Deserialize<CBJSONUpdateSubscriptionItemResponse>(data2);

            return returnvalues;
        }



        /// <summary>
        /// Previews an upgrade of item 1 to the given quantity, aligned to the current interval;
        /// IncreaseLicenseSecondCall applies it. Unlike the decrease calls, there is no quantity
        /// check.
        /// </summary>
        public static CBJSONUpdateSubscriptionItemResponse IncreaseLicenseFirstCall(string subscriptionid, string productid, int quantity)
        {
            AlignmentSettings aligSettings = new AlignmentSettings()
            {
                AlignToCurrentInterval = true,
                GetCustomerPricePreviewOnly = true
            };

            CBJSONUpdateSubscriptionItemRequest jsonData = new CBJSONUpdateSubscriptionItemRequest()
            {
                AlignmentSettings = aligSettings,
                ProductId = productid,
                Quantity = quantity,
                RunningNumber = 1,
                SubscriptionId = subscriptionid,
                UpdateAction = UpdateAction.upgrade
            };

            JavaScriptSerializer ser2 = new JavaScriptSerializer();

            string data2 = PostToCleverbridge("https://rest.cleverbridge.com/subscription/UpdateSubscriptionItem", ser2.Serialize(jsonData));

            CBJSONUpdateSubscriptionItemResponse returnvalues = ser2.Deserialize<CBJSONUpdateSubscriptionItemResponse>(data2);

            return returnvalues;
           
        }


        /// <summary>
        /// Skal kaldes efter brugeren aktivere sin subscription
        /// </summary>
        public static CBJSONUpdateSubscriptionItemResponse IncreaseLicenseSecondCall(string subscriptionid, string productid, int quantity)
        {
            // Applying counterpart of IncreaseLicenseFirstCall, with the preview flag false.
            AlignmentSettings aligSettings = new AlignmentSettings()
            {
                AlignToCurrentInterval = true,
                GetCustomerPricePreviewOnly = false
            };

            CBJSONUpdateSubscriptionItemRequest jsonData = new CBJSONUpdateSubscriptionItemRequest()
            {
                AlignmentSettings = aligSettings,
                ProductId = productid,
                Quantity = quantity,
                RunningNumber = 1,
                SubscriptionId = subscriptionid,
                UpdateAction = UpdateAction.upgrade
            };

            JavaScriptSerializer ser2 = new JavaScriptSerializer();

            string data2 = PostToCleverbridge("https://rest.cleverbridge.com/subscription/UpdateSubscriptionItem", ser2.Serialize(jsonData));

            CBJSONUpdateSubscriptionItemResponse returnvalues = ser2.Deserialize<CBJSONUpdateSubscriptionItemResponse>(data2);

            return returnvalues;

        }

        /// <summary>
        /// Reads the price of one product in one currency and returns the first product of the
        /// reply; an empty product list makes the indexing throw. The ids are appended to the query
        /// string as they are.
        /// </summary>
        public static Product GetProductPrice(string currencyid, string productid)
        {
            string url = "https://rest.cleverbridge.com//product/getproductprice?currencyids=" + currencyid +"&productids=" + productid;
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string data = GetFromCleverbridge(url);

            GetProductPrice returnvalues = ser.Deserialize<GetProductPrice>(data);

            return returnvalues.Products[0];
        }


        /// <summary>
        /// Upgrades item 1 and sets its gross price in DKK, with a mail to the customer, applied
        /// immediately.
        /// </summary>
        public static CBJSONUpdateSubscriptionItemResponse InstantPayment(string subscriptionid,string productid, int quantity)
        {
            AlignmentSettings aligSettings = new AlignmentSettings()
            {
                AlignToCurrentInterval = true,
                GetCustomerPricePreviewOnly = false
            };
            // 100 / quantity is integer division: quantity 3 gives 33, quantity 150 gives 0, and
            // quantity 0 throws DivideByZeroException before any request is sent.
            CustomerPrice price = new CustomerPrice()
            {
                CurrencyId = "DKK",
                IsGross = true,
                Value = 100 / quantity
            };

            CBJSONUpdateSubscriptionItemRequest jsonData = new CBJSONUpdateSubscriptionItemRequest()
            {
                AlignmentSettings = aligSettings,
                ProductId = productid,
                Quantity = quantity,
                RunningNumber = 1,
                SubscriptionId = subscriptionid,
                UpdateAction = UpdateAction.upgrade,
                CustomerPrice = price,
                GenerateMail = true
            };

            JavaScriptSerializer ser2 = new JavaScriptSerializer();

            string data2 = PostToCleverbridge("https://rest.cleverbridge.com/subscription/UpdateSubscriptionItem", ser2.Serialize(jsonData));

            CBJSONUpdateSubscriptionItemResponse returnvalues = ser2.Deserialize<CBJSONUpdateSubscriptionItemResponse>(data2);

            return returnvalues;
        }

        /// <summary>
        /// Sets the subscription's next billing date; the method returns nothing from the reply.
        /// </summary>
        public static void UpdateNextBillingDate(string subscriptionid,DateTime date)
        {
            CBJSONUpdateNextBillingDate jsonData = new CBJSONUpdateNextBillingDate()
            {
                NextBillingDate = date,
                SubscriptionId = subscriptionid
            };

            JavaScriptSerializer ser2 = new JavaScriptSerializer();

            string data2 = PostToCleverbridge("https://rest.cleverbridge.com/subscription/UpdateNextBillingDate", ser2.Serialize(jsonData));
        }

        /// <summary>
        /// Deactivates the given running numbers without a customer mail; CancelSubscription builds
        /// the same request with the mail turned on.
        /// </summary>
        public static void DeactivateSubscriptionItem(string subscriptionid, List<int> items)
        {
            CBJSONCancelSubscription jsonData = new CBJSONCancelSubscription()
            {
                GenerateMail = false,
                Items = items,
                SubscriptionId = subscriptionid
            };

            JavaScriptSerializer ser2 = new JavaScriptSerializer();

            string data2 = PostToCleverbridge("https://rest.cleverbridge.com/subscription/DeactivateSubscriptionItems", ser2.Serialize(jsonData));

        }

        /// <summary>
        /// Cancels every current item of a subscription, with a customer mail. An already canceled
        /// subscription returns after the GET without posting anything.
        /// </summary>
        public static void CancelSubscription(string subscriptionid)
        {
            CleverbridgeXMLHandler.Models.GetSubscriptionResponse.Subscription subscription = GetSubscription(subscriptionid);


            if (subscription.Subscriptionstatus == CleverbridgeXMLHandler.Models.GetSubscriptionResponse.Subscriptionstatus.Canceled)
            {
                return;
            }

            List<int> items = new List<int>();

            // Only current items are deactivated, and their running numbers are the ids sent.
            foreach (var item in subscription.Items)
            {
                if (item.IsCurrent)
                {
                    items.Add(item.RunningNo);
                }
            }

            CBJSONCancelSubscription jsonData = new CBJSONCancelSubscription()
            {

                GenerateMail = true,
                Items = items,
                SubscriptionId = subscriptionid
            };



            JavaScriptSerializer ser2 = new JavaScriptSerializer();

            string data2 = PostToCleverbridge("https://rest.cleverbridge.com/subscription/DeactivateSubscriptionItems", ser2.Serialize(jsonData));
        }

        /// <summary>
        /// Reinstates the current items of a subscription, with a customer mail, skipping items
        /// whose product maps to an upgrade application. The subscription status is not checked
        /// first, and if no item qualifies, an empty list is posted.
        /// </summary>
        public static void ActivateSubscription(string subscriptionid)
        {
            CleverbridgeXMLHandler.Models.GetSubscriptionResponse.Subscription subscription = GetSubscription(subscriptionid);
            List<int> items = new List<int>();

            foreach (var item in subscription.Items)
            {
                if (item.IsCurrent)
                {
                    #region GetCBApplication
                    CBApplicationAction cbAction = new CBApplicationAction(item.ProductId);
                    CBApplication cbapp = cbAction.CBApplication;
                    #endregion

                    if (!cbapp.Upgrade)
                    {
                        items.Add(item.RunningNo);
                    }
                }
            }

            CBJSONCancelSubscription jsonData = new CBJSONCancelSubscription()
            {

                GenerateMail = true,
                Items = items,
                SubscriptionId = subscriptionid
            };

            JavaScriptSerializer ser2 = new JavaScriptSerializer();

            

            // The reinstate request is built with the cancel payload type.
            string data2 = PostToCleverbridge("https://rest.cleverbridge.com/subscription/ReinstateSubscriptionItems", ser2.Serialize(jsonData));
        }




        /// <summary>
        /// Fetches the subscription by id through a GET and returns its Subscription part.
        /// </summary>
        public static CleverbridgeXMLHandler.Models.GetSubscriptionResponse.Subscription GetSubscription(string subscriptionid)
        {
            string url = "https://rest.cleverbridge.com/subscription/getsubscription?subscriptionid=" + subscriptionid;
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string data = GetFromCleverbridge(url);

            var returnvalues = ser.Deserialize<CleverbridgeXMLHandler.Models.GetSubscriptionResponse.GetSubscriptionResponse>(data);

            return returnvalues.Subscription;
        }

        /// <summary>
        /// Posts both subscription ids to the alignment endpoint, applied rather than previewed,
        /// aligned to the current interval and with a customer mail.
        /// </summary>
        public static void AlignSubscriptions(string PrimarySubscriptionId, string SecondarySubscriptionId)
        {
            string url = "https://rest.cleverbridge.com/subscription/AlignSubscriptions";

            AlignmentSettings aligSettings = new AlignmentSettings()
            {
                AlignToCurrentInterval = true,
                GetCustomerPricePreviewOnly = false
            };
            CBJSONAlignSubscriptions jsonData = new CBJSONAlignSubscriptions()
            {
                PrimarySubscriptionId = PrimarySubscriptionId,
                SecondarySubscriptionId = SecondarySubscriptionId,
                GenerateMail = true,
                AlignmentSettings = aligSettings
            };

            JavaScriptSerializer ser = new JavaScriptSerializer();
            string data = PostToCleverbridge(url, ser.Serialize(jsonData));
        }

        /// <summary>
        /// Sets a gross price in the given currency on item 1, without a mail and without aligning
        /// to the current interval; no product id is sent.
        /// </summary>
        public static void UpdateSubscriptionItemPrice(string subscriptionid, string currency, decimal value)
        {
            string url = "https://rest.cleverbridge.com/subscription/updatesubscriptionitemprice";
            AlignmentSettings aligSettings = new AlignmentSettings()
            {
                AlignToCurrentInterval = false,
                GetCustomerPricePreviewOnly = false
            };
            CustomerPrice price = new CustomerPrice()
            {
                CurrencyId = currency,
                IsGross = true,
                Value = value
            };

            CBJSONUpdateSubscriptionItemRequest jsonData = new CBJSONUpdateSubscriptionItemRequest()
            {
                AlignmentSettings = aligSettings,
                RunningNumber = 1,
                SubscriptionId = subscriptionid,
                UpdateAction = UpdateAction.upgrade,
                CustomerPrice = price,
                GenerateMail = false
            };

            JavaScriptSerializer ser = new JavaScriptSerializer();
            string data = PostToCleverbridge(url, ser.Serialize(jsonData));
        }

        /// <summary>
        /// Performs an authenticated GET and returns the whole response body as a string. Error
        /// statuses make GetResponse throw WebException, so callers get an exception rather than an
        /// error body.
        /// </summary>
        private static string GetFromCleverbridge(string url)
        {
            HttpWebRequest request2 = (HttpWebRequest)WebRequest.Create(url);
            request2.Method = "GET";
            request2.Accept = "application/json";
            string username = SharedWorkspaceConfiguration.GetSetting("Cleverbridgeusername");
            string password = SharedWorkspaceConfiguration.GetSetting("Cleverbridgepassword");
            // Basic credentials are the username and password settings joined by a colon and
            // Base64-encoded from the system's default code page, not from UTF-8.
            request2.Headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(username + ":" + password));
            WebResponse response3 = request2.GetResponse();
            // The status text is written to the console output only.
            Console.WriteLine(((HttpWebResponse)response3).StatusDescription);
            Stream dataStream2 = response3.GetResponseStream();
            StreamReader reader3 = new StreamReader(dataStream2);
            string data2 = reader3.ReadToEnd();
            reader3.Close();
            dataStream2.Close();
            response3.Close();
            return data2;
        }

        /// <summary>
        /// POSTs json as a UTF-8 request body with Basic credentials built the same way as in
        /// GetFromCleverbridge, and returns the response body; error statuses throw WebException.
        /// </summary>
        private static string PostToCleverbridge(string url, string json)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";

            string jsonData = json;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(jsonData);
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            // ContentLength is the byte count, not the character count; for example, "é" is one
            // character but two bytes. It must be set before GetRequestStream is called.
            request.ContentLength = bytes.Length;
            string username = SharedWorkspaceConfiguration.GetSetting("Cleverbridgeusername");
            string password = SharedWorkspaceConfiguration.GetSetting("Cleverbridgepassword");
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(username + ":" + password));
            Stream dataStream = request.GetRequestStream();
            dataStream.Write(bytes, 0, bytes.Length);
            dataStream.Close();
            WebResponse response = request.GetResponse();
            Console.WriteLine(((HttpWebResponse)response).StatusDescription);
            dataStream = response.GetResponseStream();
            StreamReader reader = new StreamReader(dataStream);
            string data = reader.ReadToEnd();
            reader.Close();
            dataStream.Close();
            response.Close();
            return data;
        }
    }
}
