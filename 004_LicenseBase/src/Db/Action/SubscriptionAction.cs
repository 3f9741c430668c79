/*
 * Wraps one Cleverbridge subscription identified by its id. The subscription data is fetched on
 * first access through CleverbridgeActionNew and cached on the instance. The read methods take
 * quantity and application from its items. Cancel and deactivate calls go straight to
 * CleverbridgeActionNew using the id.
 */
using CleverbridgeXMLHandler.Models;
using LicenseBase.Db.Model;
using LicenseBase.JSON;
using OnlineBase;
using System;
using System.Collections.Generic;

namespace LicenseBase.Db.Action
{
    public class SubscriptionAction
    {
        private string _id { get; set; }

        public string Id { get { return _id; } }

        /// <summary>
        /// Reading this property triggers the lazy fetch if the subscription has not been loaded
        /// yet.
        /// </summary>
        public bool IsDeactivated { get { return Subscription.Subscriptionstatus == CleverbridgeXMLHandler.Models.GetSubscriptionResponse.Subscriptionstatus.DEACTIVATED; } }

        private CleverbridgeXMLHandler.Models.GetSubscriptionResponse.Subscription _subscription { get; set; }

        public CleverbridgeXMLHandler.Models.GetSubscriptionResponse.Subscription Subscription
        {
            get
            {
                // The fetch happens only while the cached value is null. If GetSubscription
                // returns null, every later access fetches again.
                if (_subscription == null)
                {
                    _subscription = CleverbridgeActionNew.GetSubscription(Id);
                }
                return _subscription;
            }
        }

        public SubscriptionAction(string id)
        {
            this._id = id;
        }

        /// <summary>
        /// Returns the quantity of the current item whose RunningNo is 1, or 0 when no item
        /// matches.
        /// </summary>
        public int GetNextCount()
        {
            foreach (var i in Subscription.Items)
            {
                if (i.IsCurrent && i.RunningNo == 1)
                {
                    return i.Quantity;
                }
            }

            return 0;
        }


        public Application GetApplication()
        {
            // Uses only the first item's ProductId, which must parse as an int. The call throws if
            // Items is empty.
            return new ApplicationAction(Convert.ToInt32(Subscription.Items[0].ProductId)).Application;
        }

        /// <summary>
        /// Does not use the subscription. It measures the gap between the latest payment's date and
        /// its next payment date, e.g. 365 days gives 365. Convert.ToInt32 rounds fractional days.
        /// </summary>
        public int BillingIntervalDays(Guid licenseid)
        {
            var productid = new LicenseAction(licenseid).GetProductId();
            var payment = LicenseContext.Current.GetLatestPaymentByLicenseIdAndProductIdNoXml(licenseid, productid);

            return Convert.ToInt32((payment.NextPaymentDate.Value - payment.Date).TotalDays);
        }

        public void CancelSubscription()
        {
            CleverbridgeActionNew.CancelSubscription(Id);
        }

        /// <summary>
        /// Collects the RunningNo of every current item except RunningNo 1 and deactivates them all
        /// in one call. The list sent may be empty.
        /// </summary>
        public void DeactivateAllButFirstItem()
        {
            List<int> runningList = new List<int>();
            foreach (var item in Subscription.Items)
            {
                if (item.IsCurrent && item.RunningNo != 1)
                {
                    runningList.Add(item.RunningNo);
                }
            }

            CleverbridgeActionNew.DeactivateSubscriptionItem(Id, runningList);
        }
    }
}
