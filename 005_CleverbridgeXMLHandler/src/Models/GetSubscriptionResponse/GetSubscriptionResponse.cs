/*
 * Models a subscription lookup result: one Subscription with a status and a list of Items that
 * reuses the purchase model's Item type.
 */
using CleverbridgeXMLHandler.Models.Purchase;
using System.Collections.Generic;

namespace CleverbridgeXMLHandler.Models.GetSubscriptionResponse
{
    public class GetSubscriptionResponse
    {
        public Subscription Subscription { get; set; }
    }

    public class Subscription
    {
        public Subscriptionstatus Subscriptionstatus { get; set; }
        public List<Item> Items { get; set; }
    }


    public enum Subscriptionstatus
    {
        Active = 1,
        AwaitingReinstate = 2,
        Deactivated = 3,
        /// <summary>
        /// Canceled and DEACTIVATED are aliases of Deactivated, so parsing any of the three names
        /// yields the value 3.
        /// </summary>
        Canceled = Deactivated,
        DEACTIVATED = Deactivated
    }
}
