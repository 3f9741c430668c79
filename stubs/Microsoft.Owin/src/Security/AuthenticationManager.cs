// Stand-in for the Microsoft.Owin package (Katana), written for this project: the per-request
// authentication manager. Sign-in, sign-out and challenge are recorded in the environment and carried
// out by the authentication middleware when the response headers go out; authentication middleware
// answer AuthenticateAsync/GetAuthenticationTypes through the "security.Authenticate" delegate chain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security
{
    using AuthenticateDelegate = Func<string[], Action<IIdentity, IDictionary<string, string>, IDictionary<string, object>, object>, object, Task>;

    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }
        IEnumerable<AuthenticationDescription> GetAuthenticationTypes();
        Task<AuthenticateResult> AuthenticateAsync(string authenticationType);
        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignOut(params string[] authenticationTypes);
        AuthenticationResponseGrant AuthenticationResponseGrant { get; set; }
        AuthenticationResponseChallenge AuthenticationResponseChallenge { get; set; }
        AuthenticationResponseRevoke AuthenticationResponseRevoke { get; set; }
    }

    internal class AuthenticationManager : IAuthenticationManager
    {
        const string GrantKey = "security.ResponseGrant", ChallengeKey = "security.ResponseChallenge", RevokeKey = "security.ResponseRevoke";
        readonly IOwinContext _context;

        public AuthenticationManager(IOwinContext context)
        {
            _context = context;
        }

        public ClaimsPrincipal User
        {
            // A request user that is not a ClaimsPrincipal gives null here, while Katana wraps any
            // non-null request user in a new ClaimsPrincipal.
            get { return _context.Request.User as ClaimsPrincipal; }
            set { _context.Request.User = value; }
        }

        public AuthenticationResponseGrant AuthenticationResponseGrant { get { return _context.Get<AuthenticationResponseGrant>(GrantKey); } set { _context.Set(GrantKey, value); } }
        public AuthenticationResponseChallenge AuthenticationResponseChallenge { get { return _context.Get<AuthenticationResponseChallenge>(ChallengeKey); } set { _context.Set(ChallengeKey, value); } }
        public AuthenticationResponseRevoke AuthenticationResponseRevoke { get { return _context.Get<AuthenticationResponseRevoke>(RevokeKey); } set { _context.Set(RevokeKey, value); } }

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes()
        {
            var descriptions = new List<AuthenticationDescription>();
            // The task returned by the delegate chain is dropped without waiting, while Katana
            // waits on it, so descriptions that a middleware adds after an await can be missing
            // from the list.
            Authenticate(null, (identity, properties, description, state) => descriptions.Add(new AuthenticationDescription(description)));
            return descriptions;
        }

        public async Task<AuthenticateResult> AuthenticateAsync(string authenticationType)
        {
            var results = new List<AuthenticateResult>();
            await Authenticate(new[] { authenticationType }, (identity, properties, description, state) =>
                results.Add(new AuthenticateResult(identity, new AuthenticationProperties(properties), new AuthenticationDescription(description))));
            return results.FirstOrDefault();
        }

        Task Authenticate(string[] types, Action<IIdentity, IDictionary<string, string>, IDictionary<string, object>, object> callback)
        {
            var authenticate = _context.Get<AuthenticateDelegate>("security.Authenticate");
            return authenticate == null ? Task.FromResult(0) : authenticate(types, callback, null);
        }

        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            _context.Response.StatusCode = 401;
            var prior = AuthenticationResponseChallenge;
            // A later challenge adds its types to the prior ones but replaces the prior properties
            // with its own; Katana instead copies the new properties into the prior challenge's
            // dictionary and keeps that one.
            AuthenticationResponseChallenge = new AuthenticationResponseChallenge(
                prior == null ? authenticationTypes : prior.AuthenticationTypes.Concat(authenticationTypes).ToArray(), properties);
        }

        // The later of a sign-in and a sign-out of the same authentication type wins.
        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            var revoke = AuthenticationResponseRevoke;
            if (revoke != null && revoke.AuthenticationTypes.Length > 0)
            {
                var left = revoke.AuthenticationTypes.Where(type => !identities.Any(identity => identity.AuthenticationType == type)).ToArray();
                AuthenticationResponseRevoke = left.Length == 0 ? null : new AuthenticationResponseRevoke(left);
            }
            // Any earlier grant is replaced outright, while Katana appends these identities to the
            // prior grant's principal and merges the new properties into that grant's dictionary.
            AuthenticationResponseGrant = new AuthenticationResponseGrant(new ClaimsPrincipal(identities), properties ?? new AuthenticationProperties());
        }

        public void SignOut(params string[] authenticationTypes)
        {
            var grant = AuthenticationResponseGrant;
            if (grant != null)
            {
                var left = grant.Principal.Identities.Where(identity => authenticationTypes.Length > 0 && !authenticationTypes.Contains(identity.AuthenticationType)).ToArray();
                AuthenticationResponseGrant = left.Length == 0 ? null : new AuthenticationResponseGrant(new ClaimsPrincipal(left), grant.Properties);
            }
            var prior = AuthenticationResponseRevoke;
            AuthenticationResponseRevoke = new AuthenticationResponseRevoke(prior == null ? authenticationTypes : prior.AuthenticationTypes.Concat(authenticationTypes).ToArray());
        }
    }

    // Ticket properties; the keys starting with '.' are the ones this class manages itself.
    public class AuthenticationProperties
    {
        const string IssuedKey = ".issued", ExpiresKey = ".expires", PersistentKey = ".persistent", RedirectKey = ".redirect";

        public AuthenticationProperties() : this(null)
        {
        }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; private set; }

        public bool IsPersistent
        {
            get { return Dictionary.ContainsKey(PersistentKey); }
            set { if (value) Dictionary[PersistentKey] = ""; else Dictionary.Remove(PersistentKey); }
        }

        public string RedirectUri
        {
            get { string value; return Dictionary.TryGetValue(RedirectKey, out value) ? value : null; }
            set { if (value != null) Dictionary[RedirectKey] = value; else Dictionary.Remove(RedirectKey); }
        }

        public DateTimeOffset? IssuedUtc { get { return GetDate(IssuedKey); } set { SetDate(IssuedKey, value); } }

        public DateTimeOffset? ExpiresUtc { get { return GetDate(ExpiresKey); } set { SetDate(ExpiresKey, value); } }

        DateTimeOffset? GetDate(string key)
        {
            string text;
            DateTimeOffset value;
            if (Dictionary.TryGetValue(key, out text) && DateTimeOffset.TryParseExact(text, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out value))
                return value;
            return null;
        }

        void SetDate(string key, DateTimeOffset? value)
        {
            if (value.HasValue)
                Dictionary[key] = value.Value.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            else
                Dictionary.Remove(key);
        }
    }

    public class AuthenticationDescription
    {
        public AuthenticationDescription() : this(null)
        {
        }

        public AuthenticationDescription(IDictionary<string, object> properties)
        {
            Properties = properties ?? new Dictionary<string, object>(StringComparer.Ordinal);
        }

        public IDictionary<string, object> Properties { get; private set; }

        public string AuthenticationType { get { return Get("AuthenticationType"); } set { Properties["AuthenticationType"] = value; } }

        public string Caption { get { return Get("Caption"); } set { Properties["Caption"] = value; } }

        string Get(string key)
        {
            object value;
            return Properties.TryGetValue(key, out value) ? value as string : null;
        }
    }

    public class AuthenticateResult
    {
        public AuthenticateResult(IIdentity identity, AuthenticationProperties properties, AuthenticationDescription description)
        {
            Identity = identity as ClaimsIdentity ?? (identity == null ? null : new ClaimsIdentity(identity));
            Properties = properties;
            Description = description;
        }

        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
        public AuthenticationDescription Description { get; private set; }
    }

    public class AuthenticationResponseGrant
    {
        public AuthenticationResponseGrant(ClaimsIdentity identity, AuthenticationProperties properties)
            : this(new ClaimsPrincipal(identity), properties)
        {
        }

        public AuthenticationResponseGrant(ClaimsPrincipal principal, AuthenticationProperties properties)
        {
            Principal = principal;
            Properties = properties;
        }

        public ClaimsPrincipal Principal { get; private set; }
        public ClaimsIdentity Identity { get { return Principal.Identities.FirstOrDefault(); } }
        public AuthenticationProperties Properties { get; private set; }
    }

    public class AuthenticationResponseChallenge
    {
        public AuthenticationResponseChallenge(string[] authenticationTypes, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes ?? new string[0];
            Properties = properties ?? new AuthenticationProperties();
        }

        public string[] AuthenticationTypes { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
    }

    public class AuthenticationResponseRevoke
    {
        public AuthenticationResponseRevoke(string[] authenticationTypes)
        {
            AuthenticationTypes = authenticationTypes ?? new string[0];
        }

        public string[] AuthenticationTypes { get; private set; }
    }
}
