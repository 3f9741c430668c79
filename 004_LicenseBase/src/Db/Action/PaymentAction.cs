/*
 * Holds one Payment given at construction and converts it to its JSON form through the shared
 * converter factory, casting the result to JSONPayment.
 */
using System;
using System.Text;
using LicenseBase.Db.Model;
using LicenseBase.JSON;

namespace LicenseBase.Db.Action
{
    public class PaymentAction
    {
        private Payment _payment;
        public Payment Payment
        {
            get
            {
               
                return _payment;
            }
        }

        public PaymentAction(Payment payment)
        {
            _payment = payment;
        }

        public JSONPayment GetJSONPayment()
        {
            return (JSONPayment)OnlineBase.Converter.JsonConverterFactory.Instance.Convert(Payment);
        }
    }
}
