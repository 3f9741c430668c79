/*
 * Response shape for a price query. Each product id holds a list of price rows, and each row
 * carries a currency, a quantity, and single and total amounts split into net, VAT and gross.
 */
using System.Collections.Generic;

namespace LicenseBase.JSON.Cleverbridge
{
	public class ProductPrices
	{
		public string CurrencyId { get; set; }
		public int Quantity { get; set; }
		public decimal SinglePriceNet { get; set; }
		public decimal SinglePriceVat { get; set; }
		public decimal SinglePriceGross { get; set; }
		public decimal TotalPriceNet { get; set; }
		public decimal TotalPriceVat { get; set; }
		public decimal TotalPriceGross { get; set; }
	}

	public class Product
	{
		public string Id { get; set; }
		public List<ProductPrices> ProductPrices { get; set; }
	}

	public class GetProductPrice
	{
		public List<Product> Products { get; set; }
		public string ResultMessage { get; set; }
	}
}
