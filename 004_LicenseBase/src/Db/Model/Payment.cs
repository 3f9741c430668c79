/*
 * Row model for a payment, with amounts, dates and subscription details; each new instance gets
 * its own Guid Id.
 */
using System;
using OnlineBase.Model;

namespace LicenseBase.Db.Model
{
    public class Payment : IModelBase, SelfTestDBModel
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Nullable, so a payment can be stored with no license linked.
        /// </summary>
        public Guid? License_Id { get; set; }
        public DateTime Date { get; set; }
        public string PdfUrl { get; set; }
        /// <summary>
        /// Kept as text next to Currency, not as a number.
        /// </summary>
        public string Amount { get; set; }
        public string Currency { get; set; }
        public int NoUsers { get; set; }
        /// <summary>
        /// Null when no next payment date is recorded.
        /// </summary>
        public DateTime? NextPaymentDate { get; set; }
        public string Xml { get; set; }
        public string SubscriptionId { get; set; }
        public string ChangePaymentSubscriptionUrl { get; set; }
        public string ProductId { get; set; }

        public Payment()
        {
            Id = Guid.NewGuid();
        }
    }
}
