/*
 * Keeps one product instance, supplied at construction and held privately; the Product alias pins
 * that name to the JSON product model type.
 */
using System;
using LicenseBase.Db.Model;
using LicenseBase.JSON;
using LicenseBase.JSON.Cleverbridge;
using Product = LicenseBase.JSON.Cleverbridge.Product;

namespace LicenseBase.Db.Action
{
    public class ProductAction
    {
        private Product _product;

        private Product Product
        {
            get
            {
                return _product;
            }
        }

        public ProductAction(Product product)
        {
            _product = product;
        }

        public decimal GetPrice(int count)
        {
            return 0;
        }
    }

}
