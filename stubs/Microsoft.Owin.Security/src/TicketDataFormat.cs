// Stand-in for the Microsoft.Owin.Security package (Katana), written for this project: turns an
// AuthenticationTicket into protected, URL-safe text and back.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using Microsoft.Owin.Security.DataHandler.Serializer;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security.DataHandler
{
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        static readonly TicketSerializer Serializer = new TicketSerializer();
        readonly IDataProtector _protector;

        public TicketDataFormat(IDataProtector protector)
        {
            _protector = protector;
        }

        public string Protect(AuthenticationTicket data)
        {
            return Convert.ToBase64String(_protector.Protect(Serializer.Serialize(data))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // Null for anything that is not a ticket this protector made (tampered, foreign, garbled).
        public AuthenticationTicket Unprotect(string protectedText)
        {
            try
            {
                if (string.IsNullOrEmpty(protectedText))
                    return null;
                string base64 = protectedText.Replace('-', '+').Replace('_', '/');
                byte[] data = _protector.Unprotect(Convert.FromBase64String(base64 + new string('=', (4 - base64.Length % 4) % 4)));
                return data == null ? null : Serializer.Deserialize(data);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace Microsoft.Owin.Security.DataHandler.Serializer
{
    // Binary form: version, the identity (authentication, name and role claim types, claims) and the
    // properties dictionary, deflated.
    public class TicketSerializer
    {
        /// <summary>
        /// Katana's ticket serializer writes a different format version and byte layout, and it
        /// also keeps the identity's bootstrap context. Tickets made by one therefore come back as
        /// null from the other.
        /// </summary>
        const int FormatVersion = 1;

        public byte[] Serialize(AuthenticationTicket model)
        {
            var memory = new MemoryStream();
            using (var writer = new BinaryWriter(new DeflateStream(memory, CompressionMode.Compress)))
            {
                var identity = model.Identity;
                writer.Write(FormatVersion);
                writer.Write(identity.AuthenticationType ?? "");
                writer.Write(identity.NameClaimType);
                writer.Write(identity.RoleClaimType);
                var claims = identity.Claims.ToList();
                writer.Write(claims.Count);
                foreach (var claim in claims)
                {
                    writer.Write(claim.Type);
                    writer.Write(claim.Value);
                    writer.Write(claim.ValueType);
                    writer.Write(claim.Issuer);
                    writer.Write(claim.OriginalIssuer);
                }
                var properties = model.Properties == null ? new Dictionary<string, string>() : model.Properties.Dictionary;
                writer.Write(properties.Count);
                foreach (var property in properties)
                {
                    writer.Write(property.Key);
                    writer.Write(property.Value ?? "");
                }
            }
            return memory.ToArray();
        }

        public AuthenticationTicket Deserialize(byte[] data)
        {
            using (var reader = new BinaryReader(new DeflateStream(new MemoryStream(data), CompressionMode.Decompress)))
            {
                if (reader.ReadInt32() != FormatVersion)
                    return null;
                string authenticationType = reader.ReadString(), nameClaimType = reader.ReadString(), roleClaimType = reader.ReadString();
                var claims = new Claim[reader.ReadInt32()];
                for (int i = 0; i < claims.Length; i++)
                    claims[i] = new Claim(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString());
                var identity = new ClaimsIdentity(claims, authenticationType.Length == 0 ? null : authenticationType, nameClaimType, roleClaimType);
                var properties = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int count = reader.ReadInt32(); count > 0; count--)
                    properties[reader.ReadString()] = reader.ReadString();
                return new AuthenticationTicket(identity, new AuthenticationProperties(properties));
            }
        }
    }
}
