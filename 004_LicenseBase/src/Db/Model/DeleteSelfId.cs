/*
 * Row model for DeleteSelfIds, stored through DeleteSelfIdMapper; it sets no Id itself and leaves
 * the key to the mapper.
 */
using System;

namespace LicenseBase.Db.Model
{
    public class DeleteSelfId
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string EmailHash { get; set; }
        public string Provider { get; set; }
        public string ProviderKey { get; set; }
        public DateTime Date { get; set; }
    }
}
