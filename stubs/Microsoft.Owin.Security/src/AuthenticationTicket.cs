// Stand-in for the Microsoft.Owin.Security package (Katana), written for this project: tickets,
// authentication options and data protection.
using System.Web.Security;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security
{
    public class AuthenticationTicket
    {
        public AuthenticationTicket(System.Security.Claims.ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties;
        }

        public System.Security.Claims.ClaimsIdentity Identity { get; private set; }

        public AuthenticationProperties Properties { get; private set; }
    }

    public enum AuthenticationMode
    {
        // The middleware authenticates every request and answers 401s with its own challenge.
        Active,
        // The middleware acts only when asked for its authentication type.
        Passive
    }

    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType)
        {
            Description = new AuthenticationDescription();
            AuthenticationType = authenticationType;
            AuthenticationMode = AuthenticationMode.Active;
        }

        public string AuthenticationType
        {
            get { return Description.AuthenticationType; }
            set { Description.AuthenticationType = value; }
        }

        public AuthenticationMode AuthenticationMode { get; set; }

        public AuthenticationDescription Description { get; set; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }
}

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);
        byte[] Unprotect(byte[] protectedData);
    }

    // Protects with ASP.NET's machine key (the <machineKey> of Web.config) for the given purposes.
    public class MachineKeyDataProtector : IDataProtector
    {
        readonly string[] _purposes;

        public MachineKeyDataProtector(params string[] purposes)
        {
            _purposes = purposes;
        }

        public byte[] Protect(byte[] userData)
        {
            return MachineKey.Protect(userData, _purposes);
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            return MachineKey.Unprotect(protectedData, _purposes);
        }
    }
}
