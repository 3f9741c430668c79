// A SignalR 2 server stand-in (package Microsoft.AspNet.SignalR.Core), written for this project: the
// connection protocol over OWIN (negotiate, connect, start, send, poll, reconnect, abort, ping) with the
// longPolling transport, as the SignalR 2 .NET client speaks it, and hub method dispatch.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class OwinExtensions
    {
        /// <summary>Answers every request of this branch as the SignalR endpoint.</summary>
        public static void RunSignalR(this IAppBuilder builder, HubConfiguration configuration)
        {
            builder.Use(new Func<AppFunc, AppFunc>(next => env => HubServer.Process(env, configuration)));
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    static class HubServer
    {
        const int DisconnectSeconds = 30, PollSeconds = 20;

        class Connection
        {
            public string Id, Token;
            public Dictionary<string, string> Hubs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // lower name -> client's spelling
            public List<KeyValuePair<string, string>> Query;
            public IPrincipal User;
            public List<KeyValuePair<long, string>> Messages = new List<KeyValuePair<long, string>>();
            public long Sequence;
            public TaskCompletionSource<bool> Signal = new TaskCompletionSource<bool>();
            public int Polls;
            public DateTime LastSeen = DateTime.UtcNow;
        }

        class Query : List<KeyValuePair<string, string>>, INameValueCollection
        {
            public Query(IEnumerable<KeyValuePair<string, string>> items) : base(items) { }
        }

        public class Manager : IConnectionManager
        {
            public IHubContext GetHubContext<T>() where T : Hub { return new HubClients(HubName(typeof(T)), null); }
        }

        static readonly ConcurrentDictionary<string, Connection> connections = new ConcurrentDictionary<string, Connection>();
        static readonly ConcurrentDictionary<string, HashSet<string>> groups = new ConcurrentDictionary<string, HashSet<string>>();
        static readonly Timer sweeper = new Timer(_ => Sweep(), null, 5000, 5000);
        static readonly Lazy<Dictionary<string, Type>> hubTypes = new Lazy<Dictionary<string, Type>>(() =>
            AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => { try { return t.IsSubclassOf(typeof(Hub)) && !t.IsAbstract && (t.IsPublic || t.IsNestedPublic); } catch (TypeLoadException) { return false; } })
                .GroupBy(t => HubName(t)).ToDictionary(g => g.Key, g => g.First()));

        /// <summary>
        /// The lower-cased class name is the hub name, and a [HubName] attribute, which SignalR
        /// would use instead, is not read here, so such a hub answers only to its class name.
        /// </summary>
        static string HubName(Type t) { return t.Name.ToLowerInvariant(); }

        public static IEnumerable<string> Subscribers(string hub)
        {
            return connections.Values.Where(c => c.Hubs.ContainsKey(hub)).Select(c => c.Id).ToList();
        }

        public static IEnumerable<string> Members(string hub, string group)
        {
            HashSet<string> set;
            if (!groups.TryGetValue(hub + "." + group, out set)) return new string[0];
            lock (set) return set.ToList();
        }

        public static void Join(string hub, string group, string connectionId, bool add)
        {
            var set = groups.GetOrAdd(hub + "." + group, _ => new HashSet<string>());
            lock (set) { if (add) set.Add(connectionId); else set.Remove(connectionId); }
        }

        public static void Send(string hub, IEnumerable<string> connectionIds, string method, object[] args)
        {
            foreach (var id in connectionIds.Distinct().ToList())
            {
                Connection c;
                string name;
                if (id == null || !connections.TryGetValue(id, out c) || !c.Hubs.TryGetValue(hub, out name)) continue;
                var json = JsonConvert.SerializeObject(new { H = name, M = method, A = args });
                lock (c)
                {
                    // Queued messages have no cap until a poll passes their id or the connection
                    // is removed, unlike SignalR, which buffers a bounded number of messages (1000
                    // by default) for each signal.
                    c.Messages.Add(new KeyValuePair<long, string>(++c.Sequence, json));
                    c.Signal.TrySetResult(true);
                }
            }
        }

        public static async Task Process(IDictionary<string, object> env, HubConfiguration config)
        {
            var query = ParseForm((string)env["owin.RequestQueryString"]);
            string Q(string key) => query.Where(p => p.Key == key).Select(p => p.Value).FirstOrDefault();
            var action = ((string)env["owin.RequestPath"]).TrimEnd('/');
            action = action.Substring(action.LastIndexOf('/') + 1).ToLowerInvariant();
            Connection conn = null;
            var token = Q("connectionToken");
            if (token != null)
            {
                conn = connections.Values.FirstOrDefault(c => c.Token == token);
                if (conn == null) { await Respond(env, 403, null); return; }
                conn.LastSeen = DateTime.UtcNow;
            }
            object result;
            switch (action)
            {
                case "negotiate":
                    conn = new Connection { Id = Guid.NewGuid().ToString(), Token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N") };
                    connections[conn.Id] = conn;
                    result = new
                    {
                        Url = (string)env["owin.RequestPathBase"], ConnectionToken = conn.Token, ConnectionId = conn.Id,
                        KeepAliveTimeout = 20.0, DisconnectTimeout = (double)DisconnectSeconds, ConnectionTimeout = 110.0,
                        TryWebSockets = false, ProtocolVersion = Q("clientProtocol") ?? "1.5", TransportConnectTimeout = 5.0, LongPollDelay = 0.0
                    };
                    break;
                case "ping":
                    result = new { Response = "pong" };
                    break;
                case "connect":
                    // Only the longPolling transport is served, and negotiate says TryWebSockets
                    // false; SignalR also offers webSockets, serverSentEvents and foreverFrame,
                    // which get 400 here.
                    if (conn == null || Q("transport") != "longPolling") { await Respond(env, 400, null); return; }
                    foreach (var hub in JArray.Parse(Q("connectionData") ?? "[]"))
                    {
                        var name = (string)hub["name"] ?? (string)hub["Name"];
                        if (hubTypes.Value.ContainsKey(name.ToLowerInvariant())) conn.Hubs[name.ToLowerInvariant()] = name;
                    }
                    conn.Query = query;
                    conn.User = env.TryGetValue("server.User", out var user) ? user as IPrincipal : null;
                    foreach (var hub in conn.Hubs.Keys) await Lifecycle(conn, hub, h => h.OnConnected());
                    result = new { C = "0", S = 1, M = new object[0] };
                    break;
                case "start":
                    result = new { Response = "started" };
                    break;
                case "send":
                    result = await Invoke(conn, ParseForm(new StreamReader((Stream)env["owin.RequestBody"]).ReadToEnd()), config);
                    break;
                // A reconnect is served as a plain poll. Hub has no OnReconnected here and none is
                // called, where SignalR raises OnReconnected on each hub of the connection.
                case "poll":
                case "reconnect":
                    result = await Poll(conn, long.TryParse(Q("messageId"), out var cursor) ? cursor : 0,
                        env.TryGetValue("owin.CallCancelled", out var ct) ? (CancellationToken)ct : CancellationToken.None);
                    break;
                case "abort":
                    await Disconnect(conn, true);
                    result = null;
                    break;
                default:
                    await Respond(env, 404, null);
                    return;
            }
            await Respond(env, 200, result);
        }

        static async Task Respond(IDictionary<string, object> env, int status, object body)
        {
            env["owin.ResponseStatusCode"] = status;
            if (body == null) return;
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            var headers = (IDictionary<string, string[]>)env["owin.ResponseHeaders"];
            headers["Content-Type"] = new[] { "application/json; charset=UTF-8" };
            headers["Cache-Control"] = new[] { "no-cache" };
            await ((Stream)env["owin.ResponseBody"]).WriteAsync(bytes, 0, bytes.Length);
        }

        static List<KeyValuePair<string, string>> ParseForm(string text)
        {
            return (text ?? "").Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2))
                .Select(p => new KeyValuePair<string, string>(Uri.UnescapeDataString(p[0].Replace('+', ' ')),
                    p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "")).ToList();
        }

        static T NewHub<T>(Connection conn, string hub, Func<Hub, T> use)
        {
            var h = (Hub)Activator.CreateInstance(hubTypes.Value[hub]);
            h.Context = new HubCallerContext { ConnectionId = conn.Id, QueryString = new Query(conn.Query ?? new List<KeyValuePair<string, string>>()), User = conn.User };
            var clients = new HubClients(hub, conn.Id);
            h.Clients = clients;
            h.Groups = clients;
            return use(h);
        }

        static async Task Lifecycle(Connection conn, string hub, Func<Hub, Task> call)
        {
            try { await NewHub(conn, hub, call); }
            catch (Exception e) { System.Diagnostics.Trace.WriteLine("SignalR hub event failed: " + e); }
        }

        /// <summary>A hub call: data={"H":hub,"M":method,"A":[args],"I":id}; answers {"I":id,"R":result} or {"I":id,"E":error}.</summary>
        static async Task<object> Invoke(Connection conn, List<KeyValuePair<string, string>> form, HubConfiguration config)
        {
            var data = JObject.Parse(form.First(p => p.Key == "data").Value);
            var id = (string)data["I"];
            try
            {
                var hub = ((string)data["H"]).ToLowerInvariant();
                var name = (string)data["M"];
                var args = ((JArray)data["A"] ?? new JArray()).ToList();
                if (!conn.Hubs.ContainsKey(hub)) throw new InvalidOperationException("'" + hub + "' Hub could not be resolved.");
                // This takes the first public method whose name matches without regard to case and
                // whose parameter count fits, with optional parameters counted as either present
                // or absent. A [HubMethodName] attribute, which SignalR honours, is not read here.
                var method = hubTypes.Value[hub].GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.DeclaringType != typeof(Hub) && m.DeclaringType != typeof(object) && !m.IsSpecialName)
                    .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)
                        && m.GetParameters().Length >= args.Count && m.GetParameters().Count(p => !p.IsOptional) <= args.Count);
                if (method == null) throw new InvalidOperationException("'" + name + "' method could not be resolved on hub '" + hub + "'.");
                var values = method.GetParameters().Select((p, i) => i < args.Count ? args[i].ToObject(p.ParameterType) : p.DefaultValue).ToArray();
                var value = NewHub(conn, hub, h => method.Invoke(h, values));
                if (value is Task task)
                {
                    await task;
                    var type = task.GetType();
                    value = type.IsGenericType && type.GetGenericArguments()[0].Name != "VoidTaskResult" ? type.GetProperty("Result").GetValue(task) : null;
                }
                return method.ReturnType == typeof(void) || method.ReturnType == typeof(Task) ? (object)new { I = id } : new { I = id, R = value };
            }
            catch (Exception e)
            {
                while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null) e = e.InnerException;
                return new { I = id, E = config.EnableDetailedErrors ? e.Message : "There was an error invoking Hub method '" + data["H"] + "." + data["M"] + "'." };
            }
        }

        /// <summary>Long poll: waits until messages past the cursor are queued, then answers {"C":cursor,"M":[...]}.</summary>
        static async Task<object> Poll(Connection conn, long cursor, CancellationToken cancel)
        {
            Interlocked.Increment(ref conn.Polls);
            try
            {
                // A poll is held at most 20 seconds here, though negotiate announces a 110-second
                // ConnectionTimeout, which is the time SignalR itself holds a long poll open
                // before answering it empty.
                var until = DateTime.UtcNow.AddSeconds(PollSeconds);
                while (true)
                {
                    Task wait; TimeSpan left;
                    lock (conn)
                    {
                        conn.Messages.RemoveAll(m => m.Key <= cursor);
                        left = until - DateTime.UtcNow; // once, so that the wait below is never negative
                        if (conn.Messages.Count > 0 || left <= TimeSpan.Zero || cancel.IsCancellationRequested || !connections.ContainsKey(conn.Id))
                            return new { C = (conn.Messages.Count > 0 ? conn.Messages.Last().Key : Math.Max(cursor, conn.Sequence)).ToString(),
                                M = conn.Messages.Select(m => new JRaw(m.Value)).ToList() };
                        if (conn.Signal.Task.IsCompleted) conn.Signal = new TaskCompletionSource<bool>();
                        wait = conn.Signal.Task;
                    }
                    await Task.WhenAny(wait, Task.Delay(left, cancel));
                }
            }
            finally
            {
                conn.LastSeen = DateTime.UtcNow;
                Interlocked.Decrement(ref conn.Polls);
            }
        }

        static async Task Disconnect(Connection conn, bool stopCalled)
        {
            if (!connections.TryRemove(conn.Id, out _)) return;
            lock (conn) conn.Signal.TrySetResult(true);
            foreach (var hub in conn.Hubs.Keys) await Lifecycle(conn, hub, h => h.OnDisconnected(stopCalled));
            foreach (var set in groups.Values) lock (set) set.Remove(conn.Id);
        }

        /// <summary>A connection that has not polled for the disconnect timeout is gone.</summary>
        static void Sweep()
        {
            foreach (var c in connections.Values.Where(c => c.Polls == 0 && c.LastSeen < DateTime.UtcNow.AddSeconds(-DisconnectSeconds)).ToList())
                Disconnect(c, false).Wait();
        }
    }
}
