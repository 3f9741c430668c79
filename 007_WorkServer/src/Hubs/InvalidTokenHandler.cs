/*
 * Keeps a per-process blacklist of refresh token ids, each with an expiry time.
 * InvalidateTokenOnAllInstances broadcasts through ServerHub to every connected client, including
 * each server's ServerHubConnection. That connection's handler calls InvalidateToken to record the
 * id locally, after which TokenIdIsValid reports false for it. The shared dictionary is read and
 * written under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.SignalR;

namespace WorkServer.Hubs
{
    public class InvalidTokenHandler
    {
        private static System.Threading.Mutex InvalidTokesMutex = new System.Threading.Mutex();
        private static Dictionary<string, DateTime> InvalidTokens = new Dictionary<string, DateTime>();

        public static void InvalidateToken(string refreshTokenId, DateTime monitorExpireUtc)
        {
            lock (InvalidTokesMutex)
            {
                // Expired entries are purged only here, so an id past its expiry still reads as
                // invalid until the next InvalidateToken call.
                var now = DateTime.UtcNow;

                // Remove expired ones:
                foreach (var entry in InvalidTokens.Where(x => x.Value < now).ToList())
                {
                    InvalidTokens.Remove(entry.Key);
                }

                // Invalidating an id again replaces its expiry instead of failing on a duplicate
                // key.
                if (InvalidTokens.ContainsKey(refreshTokenId))
                {
                    InvalidTokens.Remove(refreshTokenId);
                }

                InvalidTokens.Add(refreshTokenId, monitorExpireUtc);
            }
        }

        public static void InvalidateTokenOnAllInstances(string refreshTokenId, DateTime monitorExpireUtc)
        {
            var context = GlobalHost.ConnectionManager.GetHubContext<ServerHub>();
            context.Clients.All.InvalidateToken(refreshTokenId, monitorExpireUtc);
        }

        public static bool TokenIdIsValid(string refreshTokenId)
        {
            lock (InvalidTokesMutex)
            {
                if (InvalidTokens.ContainsKey(refreshTokenId))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
