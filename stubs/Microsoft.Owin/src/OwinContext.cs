// Stand-in for the Microsoft.Owin package (Katana), written for this project: a typed view of one
// request's OWIN environment dictionary.
using System.Collections.Generic;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IDictionary<string, object> Environment { get; }
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
            Authentication = new AuthenticationManager(this);
        }

        public IDictionary<string, object> Environment { get; private set; }
        public IOwinRequest Request { get; private set; }
        public IOwinResponse Response { get; private set; }
        public IAuthenticationManager Authentication { get; private set; }

        public T Get<T>(string key)
        {
            object value;
            // A stored value of another type gives default(T) here, while Katana's OwinContext.Get
            // casts it and throws InvalidCastException.
            return Environment.TryGetValue(key, out value) && value is T ? (T)value : default(T);
        }

        public IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }
}
