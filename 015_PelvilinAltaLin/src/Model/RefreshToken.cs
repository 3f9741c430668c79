/*
 * Stored refresh token record tying a token id to its subject, application and user, with UTC
 * issue and expiry times.
 */
using System;

namespace Pelvilin.AltaLin.Model
{
    public class RefreshToken
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public string AppId { get; set; }
        public string UserId { get; set; }
        public DateTime IssuedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
    }
}
