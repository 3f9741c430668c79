/*
 * Tests the AltaLin token classes without a running site. A single-use token from
 * MachineKeySingleUseTokens must authorize once, within its lifetime, and give back its user id
 * and optional app id. A ticket protected by AuthTicketDataFormat must read back its identity,
 * refresh-token id and properties, and an altered protected string must give null.
 */
using System;
using System.Linq;
using System.Security.Claims;
using Microsoft.Owin.Security;
using Pelvilin.AltaLin;
using Pelvilin.AltaLin.Model;
using Xunit;

namespace BackEnd.Tests
{
    public class AltaLinTests
    {
        [Fact]
        public void SingleUseTokenIsAcceptedOnlyWithinItsLifetime()
        {
            var tokens = new MachineKeySingleUseTokens();
            string userId, appId;

            var token = tokens.CreateSingleUseToken("user-1", DateTime.UtcNow.AddSeconds(60), "app-1");
            Assert.True(tokens.AuthorizeSingleUseToken(token, out userId, out appId));
            Assert.Equal("user-1", userId);
            Assert.Equal("app-1", appId);
            // The same token is refused the second time, so a token spent once cannot be replayed.
            Assert.False(tokens.AuthorizeSingleUseToken(token, out userId, out appId));

            // A token made without the app argument still authorizes, and its app id comes back
            // null.
            Assert.True(tokens.AuthorizeSingleUseToken(tokens.CreateSingleUseToken("user-2", DateTime.UtcNow.AddSeconds(60)), out userId, out appId));
            Assert.Null(appId);

            // A lifetime that ended one second ago is refused at once.
            Assert.False(tokens.AuthorizeSingleUseToken(tokens.CreateSingleUseToken("user-1", DateTime.UtcNow.AddSeconds(-1), "app-1"), out userId, out appId));
            Assert.False(tokens.AuthorizeSingleUseToken("not-a-token", out userId, out appId));
        }

        [Fact]
        public void ProtectedTicketReadsBackAndTamperingIsRefused()
        {
            var identity = new ClaimsIdentity("ApplicationCookie");
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, "user-1"));
            identity.SetRefreshTokenId("refresh-1");
            var properties = new AuthenticationProperties { IsPersistent = true, ExpiresUtc = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero) };
            properties.Dictionary["app"] = "web";
            var format = new AuthTicketDataFormat();

            string text = format.Protect(new AuthenticationTicket(identity, properties));
            var ticket = format.Unprotect(text);

            Assert.Equal("ApplicationCookie", ticket.Identity.AuthenticationType);
            Assert.Equal("user-1", ticket.Identity.FindFirst(ClaimTypes.NameIdentifier).Value);
            Assert.Equal("refresh-1", ticket.Identity.GetRefreshTokenId());
            Assert.True(ticket.Properties.IsPersistent);
            Assert.Equal(properties.ExpiresUtc, ticket.Properties.ExpiresUtc);
            Assert.Equal("web", ticket.Properties.Dictionary["app"]);

            char[] tampered = text.ToCharArray();
            // The middle character becomes 'B' if it was 'A' and 'A' otherwise. The text therefore
            // always changes, and the check must reject it.
            tampered[text.Length / 2] = tampered[text.Length / 2] == 'A' ? 'B' : 'A';
            Assert.Null(format.Unprotect(new string(tampered)));
        }
    }
}
