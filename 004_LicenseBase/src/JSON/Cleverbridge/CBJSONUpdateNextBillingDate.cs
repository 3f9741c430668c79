/*
 * Request body pairing a subscription id with a new next billing date.
 */
using System;
namespace LicenseBase.JSON.Cleverbridge
{
	public class CBJSONUpdateNextBillingDate
	{
		public string SubscriptionId { get; set; }
		public DateTime NextBillingDate { get; set; }
	}
}
