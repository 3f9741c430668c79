/*
 * Plain data classes for a cart preview call. The request carries the shopping cart URL, the
 * client's remote address and Accept-Language value. The response nests a Cart with its currency
 * and items, each holding a total price.
 */
using System.Collections.Generic;
using System.Web;

namespace LicenseBase.JSON.Cleverbridge
{
    public class CBJSONGenerateCartPreviewRequest
    {
        public string ShoppingCartUrl
        {
            get;
            set;
        }

        public string RemoteAddress
        {
            get;
            set;
        }

        public string AcceptLanguage
        {
            get;
            set;
        }
    }

    public class CBJSONGenerateCartPreviewResponse
    {
        public Cart Cart
        {
            get;
            set;
        }
    }
    #region ingoing objects

    //GenerateCartPreviewResponse
    public class Cart
    {
        public string CurrencyId
        {
            get;
            set;
        }
        public List<CartItem> CartItems
        {
            get;
            set;
        }
    }

    public class CartItem
    {
        public Price TotalPrice
        {
            get;
            set;
        }
    }

    public class Price
    {
        public string CurrencyId
        {
            get;
            set;
        }
        /// <summary>
        /// Decimal keeps the gross amount exact; its currency is given separately in CurrencyId.
        /// </summary>
        public decimal Gross
        {
            get;
            set;
        }
    }
    #endregion

}
