/*
 * Request and response shapes for changing one subscription item, which is addressed by
 * subscription id and running number. AlignmentSettings is also used by CBJSONAlignSubscriptions.
 * CustomerPrice gives an explicit price with a currency and a flag that says whether the value is
 * gross. The response returns alignment prices and next billing prices, each split into gross, VAT
 * and net, in one currency, with a result message.
 */
using Newtonsoft.Json;

namespace LicenseBase.JSON.Cleverbridge
{
	public class AlignmentSettings
	{
		public bool AlignToCurrentInterval { get; set; }
		public bool GetCustomerPricePreviewOnly { get; set; }
	}

	public class CustomerPrice
	{
		public string CurrencyId { get; set; }
		public bool IsGross { get; set; }
		public decimal Value { get; set; }
	}

	public class CBJSONUpdateSubscriptionItemRequest
	{
		public string SubscriptionId { get; set; }
		public int RunningNumber { get; set; }
		public string ProductId { get; set; }
		public int Quantity { get; set; }
		public AlignmentSettings AlignmentSettings { get; set; }
		public UpdateAction UpdateAction { get; set; }
		public CustomerPrice CustomerPrice { get; set; }
		public string Couponcode { get; set; }
		public bool GenerateMail { get; set; }
	}

	public class CBJSONUpdateSubscriptionItemResponse
	{
		public decimal AlignmentCustomerGrossPrice { get; set; }
		public decimal AlignmentCustomerVatPrice { get; set; }
		public decimal AlignmentCustomerNetPrice { get; set; }
		public decimal NextBillingCustomerGrossPrice { get; set; }
		public decimal NextBillingCustomerVatPrice { get; set; }
		public decimal NextBillingCustomerNetPrice { get; set; }
		public string PriceCurrencyId { get; set; }
		public string ResultMessage { get; set; }
	}
}
