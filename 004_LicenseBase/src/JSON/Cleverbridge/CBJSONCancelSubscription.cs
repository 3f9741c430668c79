/*
 * Request body naming a subscription and a list of integer item numbers to cancel, with a mail
 * flag.
 */
using System.Collections.Generic;

namespace LicenseBase.JSON.Cleverbridge
{
	public class CBJSONCancelSubscription
	{
		public List<int> Items { get; set; }
		public string SubscriptionId { get; set; }
		public bool GenerateMail { get; set; }
	}
}
