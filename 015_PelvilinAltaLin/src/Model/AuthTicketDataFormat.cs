/*
 * Turns authentication tickets into protected strings and back using the ASP.NET machine key. Each
 * call builds a fresh TicketDataFormat around MachineKeyProtector, which passes the serialized
 * bytes through MachineKey with a fixed purpose list.
 */
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.OAuth;
using System.Web.Security;

namespace Pelvilin.AltaLin.Model
{
    internal class MachineKeyProtector : IDataProtector
    {
        /// <summary>
        /// Protect and Unprotect share this list; data protected under one list cannot be
        /// unprotected under another, so changing any entry makes already issued tokens unreadable.
        /// </summary>
        private readonly string[] _purpose = new string[] { typeof(OAuthAuthorizationServerMiddleware).Namespace, "MW_Token", "v1" };

        public byte[] Protect(byte[] userData)
        {
            return MachineKey.Protect(userData, _purpose);
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            return MachineKey.Unprotect(protectedData, _purpose);
        }
    }

    public class AuthTicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        public string Protect(AuthenticationTicket data)
        {
            var serializer = new TicketDataFormat(new MachineKeyProtector());
            // Only the identity and properties are copied into the ticket that gets serialized.
            AuthenticationTicket newTicket = new AuthenticationTicket(data.Identity, data.Properties);
            return serializer.Protect(newTicket);
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            var unProtector = new TicketDataFormat(new MachineKeyProtector()).Unprotect(protectedText);
            return unProtector;
        }
    }
}
