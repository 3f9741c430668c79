// Stand-in for the Microsoft.Owin.Security package (Katana), written for this project: the base of
// authentication middleware. Per request a handler joins the "security.Authenticate" chain (so the
// authentication manager can ask it for its identity and description), authenticates the request
// when the middleware is Active, and gets to act on the response when its headers go out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.Infrastructure
{
    using AuthenticateDelegate = Func<string[], Action<IIdentity, IDictionary<string, string>, IDictionary<string, object>, object>, object, Task>;

    public abstract class AuthenticationMiddleware<TOptions> : OwinMiddleware where TOptions : AuthenticationOptions
    {
        protected AuthenticationMiddleware(OwinMiddleware next, TOptions options) : base(next)
        {
            Options = options;
        }

        public TOptions Options { get; set; }

        public override Task Invoke(IOwinContext context)
        {
            CreateHandler().Initialize(Options, context);
            // The request always goes on to Next. Unlike Katana, there is no step where a handler
            // can answer a request itself and no teardown afterwards. The grant and challenge code
            // therefore runs only from OnSendingHeaders.
            return Next.Invoke(context);
        }

        protected abstract AuthenticationHandler<TOptions> CreateHandler();
    }

    public abstract class AuthenticationHandler<TOptions> where TOptions : AuthenticationOptions
    {
        AuthenticationTicket _ticket;
        bool _authenticated, _applied;

        protected TOptions Options { get; private set; }
        protected IOwinContext Context { get; private set; }
        protected IOwinRequest Request { get { return Context.Request; } }
        protected IOwinResponse Response { get { return Context.Response; } }

        internal void Initialize(TOptions options, IOwinContext context)
        {
            Options = options;
            Context = context;
            var prior = context.Get<AuthenticateDelegate>("security.Authenticate");
            context.Set<AuthenticateDelegate>("security.Authenticate", (types, callback, state) =>
            {
                if (types == null)
                {
                    callback(null, null, options.Description.Properties, state);
                }
                else if (types.Contains(options.AuthenticationType, StringComparer.Ordinal))
                {
                    var ticket = Authenticate();
                    if (ticket != null && ticket.Identity != null)
                        callback(ticket.Identity, ticket.Properties.Dictionary, options.Description.Properties, state);
                }
                return prior != null ? prior(types, callback, state) : Task.FromResult(0);
            });
            Response.OnSendingHeaders(state => ((AuthenticationHandler<TOptions>)state).ApplyResponse(), this);
            if (options.AuthenticationMode == AuthenticationMode.Active)
            {
                var ticket = Authenticate();
                if (ticket != null && ticket.Identity != null)
                    AddUser(ticket.Identity);
            }
        }

        // Authenticates once per request.
        protected AuthenticationTicket Authenticate()
        {
            if (!_authenticated)
            {
                _ticket = AuthenticateCore();
                _authenticated = true;
            }
            return _ticket;
        }

        protected abstract AuthenticationTicket AuthenticateCore();

        protected virtual void ApplyResponseGrant()
        {
        }

        protected virtual void ApplyResponseChallenge()
        {
        }

        void ApplyResponse()
        {
            if (_applied)
                return;
            _applied = true;
            ApplyResponseGrant();
            ApplyResponseChallenge();
        }

        // The request's user becomes this identity plus the authenticated identities it had.
        void AddUser(ClaimsIdentity identity)
        {
            var principal = new ClaimsPrincipal(identity);
            // A user that is not a ClaimsPrincipal is dropped here. Katana's helper keeps that
            // user's identity when it is authenticated.
            var existing = Request.User as ClaimsPrincipal;
            if (existing != null)
                principal.AddIdentities(existing.Identities.Where(other => other.IsAuthenticated));
            Request.User = principal;
        }
    }
}

namespace Microsoft.Owin.Security.Provider
{
    public abstract class BaseContext<TOptions>
    {
        protected BaseContext(IOwinContext context, TOptions options)
        {
            OwinContext = context;
            Options = options;
        }

        public IOwinContext OwinContext { get; private set; }
        public IOwinRequest Request { get { return OwinContext.Request; } }
        public IOwinResponse Response { get { return OwinContext.Response; } }
        public TOptions Options { get; private set; }
    }
}

namespace Microsoft.Owin.Security.Notifications
{
    public enum NotificationResultState
    {
        Continue,
        Skipped,
        HandledResponse
    }

    public class BaseNotification<TOptions> : Provider.BaseContext<TOptions>
    {
        protected BaseNotification(IOwinContext context, TOptions options) : base(context, options)
        {
        }

        public NotificationResultState State { get; set; }
    }

    public class RedirectToIdentityProviderNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public RedirectToIdentityProviderNotification(IOwinContext context, TOptions options) : base(context, options)
        {
        }

        public TMessage ProtocolMessage { get; set; }
    }
}
