// A SignalR 2 server stand-in (package Microsoft.AspNet.SignalR.Core), written for this project: the hub
// API the work server calls (Hub, its Context, Clients and Groups, GlobalHost, HubConfiguration).
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public HubCallerContext Context { get; set; }
        public IHubCallerConnectionContext<dynamic> Clients { get; set; }
        public IGroupManager Groups { get; set; }
        public virtual Task OnConnected() { return Task.FromResult(0); }
        public virtual Task OnDisconnected(bool stopCalled) { return Task.FromResult(0); }
    }

    /// <summary>
    /// Only enumeration here, where SignalR's INameValueCollection also offers a string indexer,
    /// Get and GetValues.
    /// </summary>
    public interface INameValueCollection : IEnumerable<KeyValuePair<string, string>> { }

    public class HubCallerContext
    {
        public string ConnectionId { get; set; }
        public INameValueCollection QueryString { get; set; }
        public IPrincipal User { get; set; }
    }

    public interface IGroupManager
    {
        Task Add(string connectionId, string groupName);
        Task Remove(string connectionId, string groupName);
    }

    public interface IHubContext
    {
        IHubConnectionContext<dynamic> Clients { get; }
        IGroupManager Groups { get; }
    }

    public class HubConfiguration
    {
        public bool EnableDetailedErrors { get; set; }
    }

    /// <summary>
    /// Empty here, where SignalR's IDependencyResolver registers and resolves services (Register,
    /// GetService, GetServices).
    /// </summary>
    public interface IDependencyResolver { }

    public static class GlobalHost
    {
        public static IDependencyResolver DependencyResolver { get; } = new Resolver();
        public static IConnectionManager ConnectionManager { get; } = new HubServer.Manager();
        class Resolver : IDependencyResolver { }
    }

    public static class DependencyResolverExtensions
    {
        /// <summary>The Azure Service Bus backplane is a host not had here: messages stay in this process.</summary>
        public static IDependencyResolver UseServiceBus(this IDependencyResolver resolver, string connectionString, string topicPrefix)
        {
            return resolver;
        }
    }

    /// <summary>Hub, group and connection clients as one implementation; caller is null outside a hub call.</summary>
    class HubClients : IHubCallerConnectionContext<object>, IHubContext, IGroupManager
    {
        readonly string hub, caller;
        public HubClients(string hub, string caller) { this.hub = hub; this.caller = caller; }

        public dynamic All => new Proxy(hub, () => HubServer.Subscribers(hub));
        public dynamic Clients(IList<string> connectionIds) => new Proxy(hub, () => connectionIds);
        public dynamic Group(string groupName, params string[] excludeConnectionIds) =>
            new Proxy(hub, () => HubServer.Members(hub, groupName).Except(excludeConnectionIds));
        public dynamic OthersInGroup(string groupName) => Group(groupName, caller);

        IHubConnectionContext<dynamic> IHubContext.Clients => this;
        public IGroupManager Groups => this;
        public Task Add(string connectionId, string groupName) { HubServer.Join(hub, groupName, connectionId, true); return Task.FromResult(0); }
        public Task Remove(string connectionId, string groupName) { HubServer.Join(hub, groupName, connectionId, false); return Task.FromResult(0); }

        class Proxy : DynamicObject
        {
            readonly string hub; readonly Func<IEnumerable<string>> targets;
            public Proxy(string hub, Func<IEnumerable<string>> targets) { this.hub = hub; this.targets = targets; }
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                HubServer.Send(hub, targets(), binder.Name, args);
                result = Task.FromResult(0);
                return true;
            }
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    public interface IHubConnectionContext<T>
    {
        T All { get; }
        T Clients(IList<string> connectionIds);
        T Group(string groupName, params string[] excludeConnectionIds);
    }

    /// <summary>
    /// Only OthersInGroup is added here, where SignalR's caller context also has Caller,
    /// CallerState, Others and OthersInGroups.
    /// </summary>
    public interface IHubCallerConnectionContext<T> : IHubConnectionContext<T>
    {
        T OthersInGroup(string groupName);
    }
}

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public interface IConnectionManager
    {
        IHubContext GetHubContext<T>() where T : Hub;
    }
}
