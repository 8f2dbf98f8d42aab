// Stand-in for the SignalR 2 server core (hub dispatcher, message bus, long polling transport).
// Only long polling is served. Connection token = connection id (a Guid), no encryption.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Cors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    internal sealed class HubDescriptor
    {
        public string Name;
        public Type Type;
        public ILookup<string, MethodInfo> Methods;

        public HubDescriptor(Type type)
        {
            Type = type;
            var attr = type.GetCustomAttribute<HubNameAttribute>(false);
            Name = attr != null ? attr.HubName : type.Name;
            Methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => !m.IsSpecialName && typeof(Hub).IsAssignableFrom(m.GetBaseDefinition().DeclaringType) && m.GetBaseDefinition().DeclaringType != typeof(Hub))
                .ToLookup(MethodName, StringComparer.OrdinalIgnoreCase);
        }

        public static string MethodName(MethodInfo m)
        {
            var attr = m.GetCustomAttribute<HubMethodNameAttribute>(false);
            return attr != null ? attr.MethodName : m.Name;
        }
    }

    internal static class HubRegistry
    {
        private static readonly ConcurrentDictionary<string, HubDescriptor> ByName = new ConcurrentDictionary<string, HubDescriptor>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<Type, HubDescriptor> ByType = new ConcurrentDictionary<Type, HubDescriptor>();

        public static void Scan()
        {
            foreach (var asm in Owin.Host.SystemWeb.OwinHttpModule.AppAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; } catch (Exception) { continue; }
                foreach (var t in types)
                    if (t != null && t.IsClass && !t.IsAbstract && typeof(Hub).IsAssignableFrom(t)) Get(t);
            }
        }

        public static HubDescriptor Get(Type type)
        {
            return ByType.GetOrAdd(type, t => { var d = new HubDescriptor(t); ByName[d.Name] = d; return d; });
        }

        public static HubDescriptor Get(string name)
        {
            HubDescriptor d;
            if (ByName.TryGetValue(name, out d)) return d;
            throw new InvalidOperationException("'" + name + "' Hub could not be resolved.");
        }

        public static IEnumerable<HubDescriptor> All { get { return ByType.Values; } }
        public static bool TryGet(string name, out HubDescriptor d) { return ByName.TryGetValue(name ?? "", out d); }
    }

    internal sealed class Connection
    {
        public readonly string Id;
        public readonly HashSet<string> Hubs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly LinkedList<KeyValuePair<long, string>> _queue = new LinkedList<KeyValuePair<long, string>>();
        private long _lastId;
        private int _pollGeneration, _pollsInFlight;
        public DateTime LastSeen = DateTime.UtcNow;
        public bool Gone;

        public Connection(string id, long cursor) { Id = id; _lastId = cursor; }

        public string Cursor { get { lock (this) return _lastId.ToString(); } }

        public void Enqueue(string json)
        {
            lock (this)
            {
                _queue.AddLast(new KeyValuePair<long, string>(++_lastId, json));
                while (_queue.Count > Math.Max(1, GlobalHost.Configuration.DefaultMessageBufferSize)) _queue.RemoveFirst();
                Monitor.PulseAll(this);
            }
        }

        /// <summary>Waits for messages after <paramref name="after"/> and returns the poll response.</summary>
        public string Poll(string after, TimeSpan timeout)
        {
            long seen;
            if (!long.TryParse(after, out seen)) seen = -1;
            lock (this)
            {
                int generation = ++_pollGeneration;
                Monitor.PulseAll(this); // releases an older poll of the same client
                _pollsInFlight++;
                try
                {
                    if (seen > _lastId) _lastId = seen; // e.g. the server restarted and ids began again
                    while (_queue.Count > 0 && _queue.First.Value.Key <= seen) _queue.RemoveFirst();
                    var deadline = DateTime.UtcNow + timeout;
                    while (_queue.Count == 0 && !Gone && generation == _pollGeneration)
                    {
                        var left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero) break;
                        Monitor.Wait(this, left);
                    }
                    var sb = new StringBuilder("{\"C\":\"").Append(_lastId).Append("\",\"M\":[");
                    sb.Append(string.Join(",", _queue.Select(m => m.Value))).Append("]");
                    if (Gone) sb.Append(",\"D\":1");
                    return sb.Append("}").ToString();
                }
                finally
                {
                    _pollsInFlight--;
                    LastSeen = DateTime.UtcNow;
                }
            }
        }

        public bool Expired(DateTime now, TimeSpan timeout)
        {
            lock (this) return _pollsInFlight == 0 && now - LastSeen > timeout;
        }

        public void Close() { lock (this) { Gone = true; Monitor.PulseAll(this); } }
    }

    internal static class ConnectionStore
    {
        private static readonly ConcurrentDictionary<string, Connection> Connections = new ConcurrentDictionary<string, Connection>();
        private static readonly ConcurrentDictionary<string, DateTime> Removed = new ConcurrentDictionary<string, DateTime>();
        private static Timer _sweeper;

        public static void Start()
        {
            if (_sweeper == null) _sweeper = new Timer(_ => Sweep(), null, 5000, 5000);
        }

        public static Connection Find(string id) { Connection c; return id != null && Connections.TryGetValue(id, out c) ? c : null; }

        public static Connection Add(Connection c) { return Connections.GetOrAdd(c.Id, c); }

        public static bool Remove(Connection c) { Connection x; c.Close(); Removed[c.Id] = DateTime.UtcNow; return Connections.TryRemove(c.Id, out x); }

        /// <summary>Disconnected or aborted here (rather than lost in a restart): the client must start over.</summary>
        public static bool WasRemoved(string id) { return Removed.ContainsKey(id); }

        public static void Send(HubDescriptor hub, string method, object[] args, Func<Connection, bool> filter)
        {
            string json = JsonConvert.SerializeObject(new { H = hub.Name, M = method, A = args ?? new object[0] });
            foreach (var c in Connections.Values)
                if (filter(c)) c.Enqueue(json);
        }

        private static void Sweep()
        {
            var now = DateTime.UtcNow;
            var limit = GlobalHost.Configuration.DisconnectTimeout + TimeSpan.FromSeconds(5);
            DateTime at;
            foreach (var r in Removed) if (now - r.Value > TimeSpan.FromMinutes(30)) Removed.TryRemove(r.Key, out at);
            foreach (var c in Connections.Values.ToList())
                if (c.Expired(now, limit) && Remove(c)) SignalRHost.RaiseEvent(c, h => h.OnDisconnected(false));
        }
    }

    /// <summary>The HTTP side: negotiate, connect, reconnect, poll, send, start, ping, abort, hubs.</summary>
    internal static class SignalRHost
    {
        public static CorsOptions Cors;
        private static string _path; // app-relative, "~/signalr"
        private static HubConfiguration _config;

        public static void Map(string path, HubConfiguration config)
        {
            _path = "~/" + path.Trim('/');
            _config = config;
            HubRegistry.Scan();
            ConnectionStore.Start();
            // Each waiting poll holds a pool thread; start enough threads at once instead of slowly.
            int workers, io;
            ThreadPool.GetMinThreads(out workers, out io);
            ThreadPool.SetMinThreads(Math.Max(workers, 200), io);
        }

        public static bool Handles(HttpRequest req)
        {
            if (_path == null) return false;
            string p = req.AppRelativeCurrentExecutionFilePath;
            return p.Equals(_path, StringComparison.OrdinalIgnoreCase) || p.StartsWith(_path + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>From the query string, else the urlencoded POST body (the .NET client sends no Content-Type).</summary>
        private static string Param(HttpRequest req, string name)
        {
            string value = req.Unvalidated.QueryString[name];
            if (value != null || req.HttpMethod != "POST") return value;
            var form = HttpContext.Current.Items["signalr.form"] as System.Collections.Specialized.NameValueCollection;
            if (form == null)
            {
                form = req.Unvalidated.Form;
                if (form.Count == 0 && req.ContentLength > 0)
                {
                    req.InputStream.Position = 0;
                    using (var reader = new System.IO.StreamReader(req.InputStream, Encoding.UTF8, false, 4096, true))
                        form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                }
                HttpContext.Current.Items["signalr.form"] = form;
            }
            return form[name];
        }

        public static void Process(HttpContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            res.Cache.SetCacheability(HttpCacheability.NoCache);
            res.Cache.SetNoStore();
            if (Cors != null && Cors.Apply(ctx) || req.HttpMethod == "OPTIONS") { res.StatusCode = 200; return; }

            string action = req.AppRelativeCurrentExecutionFilePath.Substring(_path.Length).Trim('/').ToLowerInvariant();
            if (action == "hubs" || action == "js")
            {
                if (!_config.EnableJavaScriptProxies) { Fail(res, 404, "JavaScript Hub proxy generation has been disabled."); return; }
                res.ContentType = "application/javascript; charset=utf-8";
                res.Write(ProxyScript(VirtualPathUtility.ToAbsolute(_path)));
                return;
            }
            if (action == "negotiate")
            {
                var cfg = GlobalHost.Configuration;
                string id = Guid.NewGuid().ToString();
                Json(ctx, JsonConvert.SerializeObject(new Dictionary<string, object>
                {
                    { "Url", VirtualPathUtility.ToAbsolute(_path) },
                    { "ConnectionToken", id },
                    { "ConnectionId", id },
                    { "KeepAliveTimeout", cfg.KeepAlive.HasValue ? (object)(cfg.KeepAlive.Value.TotalSeconds * 2) : null },
                    { "DisconnectTimeout", cfg.DisconnectTimeout.TotalSeconds },
                    { "ConnectionTimeout", cfg.ConnectionTimeout.TotalSeconds },
                    { "TryWebSockets", false },
                    { "ProtocolVersion", Param(req, "clientProtocol") ?? "1.5" },
                    { "TransportConnectTimeout", 5.0 },
                    { "LongPollDelay", 0.0 },
                }));
                return;
            }
            if (action == "ping") { Json(ctx, "{\"Response\":\"pong\"}"); return; }

            string transport = Param(req, "transport");
            if (transport != null && transport != "longPolling") { Fail(res, 400, "Transport '" + transport + "' is not supported; use longPolling."); return; }
            string token = Param(req, "connectionToken");
            Guid guid;
            if (token == null || !Guid.TryParse(token, out guid)) { Fail(res, 400, "The connection token is missing or invalid."); return; }
            token = guid.ToString();

            Connection conn = ConnectionStore.Find(token);
            bool isNew = conn == null;
            if (isNew)
            {
                if (action == "abort") { res.StatusCode = 200; return; }
                if (ConnectionStore.WasRemoved(token))
                {
                    if (action == "send") Fail(res, 403, "The connection was disconnected.");
                    else Json(ctx, "{\"C\":\"0\",\"M\":[],\"D\":1}");
                    return;
                }
                long cursor;
                long.TryParse(Param(req, "messageId"), out cursor);
                conn = new Connection(token, cursor);
                foreach (var name in HubNames(Param(req, "connectionData"))) conn.Hubs.Add(name);
                conn = ConnectionStore.Add(conn);
            }
            conn.LastSeen = DateTime.UtcNow;
            var timeout = GlobalHost.Configuration.ConnectionTimeout;
            switch (action)
            {
                case "connect":
                    Json(ctx, "{\"C\":\"" + conn.Cursor + "\",\"S\":1,\"M\":[]}");
                    if (isNew) RaiseEvent(conn, h => h.OnConnected());
                    break;
                case "reconnect":
                    RaiseEvent(conn, h => h.OnReconnected());
                    Json(ctx, conn.Poll(Param(req, "messageId"), timeout));
                    break;
                case "poll":
                    Json(ctx, conn.Poll(Param(req, "messageId"), timeout));
                    break;
                case "start":
                    Json(ctx, "{\"Response\":\"started\"}");
                    break;
                case "send":
                    Json(ctx, Invoke(conn, Param(req, "data")));
                    break;
                case "abort":
                    if (ConnectionStore.Remove(conn)) RaiseEvent(conn, h => h.OnDisconnected(true));
                    res.StatusCode = 200;
                    break;
                default:
                    Fail(res, 400, "Protocol error: unknown request '" + action + "'.");
                    break;
            }
        }

        /// <summary>The hubs named in connectionData; all hubs when it names none we know.</summary>
        private static IEnumerable<string> HubNames(string connectionData)
        {
            var names = new List<string>();
            HubDescriptor d;
            try
            {
                // Unknown hub names are dropped silently here, whereas real SignalR rejects a
                // connection naming a hub it cannot resolve.
                foreach (var o in JArray.Parse(connectionData ?? "[]").OfType<JObject>())
                    if (HubRegistry.TryGet((string)o.GetValue("name", StringComparison.OrdinalIgnoreCase), out d)) names.Add(d.Name);
            }
            catch (JsonException) { }
            return names.Count > 0 ? names : HubRegistry.All.Select(h => h.Name).ToList();
        }

        private static Hub Create(HubDescriptor d, Connection conn)
        {
            var hub = (Hub)Activator.CreateInstance(d.Type);
            hub.Context = new HubCallerContext(conn.Id);
            hub.Clients = new HubCallerConnectionContext(d, conn.Id);
            return hub;
        }

        /// <summary>Runs a lifetime event on a fresh instance of each hub of the connection.</summary>
        public static void RaiseEvent(Connection conn, Func<Hub, Task> call)
        {
            foreach (var name in conn.Hubs.ToList())
            {
                try
                {
                    using (var hub = Create(HubRegistry.Get(name), conn)) call(hub).GetAwaiter().GetResult();
                }
                catch (Exception e) { System.Diagnostics.Trace.TraceError("SignalR hub event failed: " + e); }
            }
        }

        private static string Invoke(Connection conn, string data)
        {
            // Only I, H, M and A are read: the caller state S, which real SignalR carries both
            // ways, is ignored and never returned.
            var msg = JObject.Parse(data ?? "{}");
            JToken id = msg["I"];
            string hubName = (string)msg["H"], method = (string)msg["M"];
            var args = (msg["A"] as JArray) ?? new JArray();
            var reply = new JObject { { "I", id } };
            try
            {
                var d = HubRegistry.Get(hubName ?? "");
                var m = d.Methods[method ?? ""].FirstOrDefault(x => x.GetParameters().Length == args.Count);
                if (m == null) throw new InvalidOperationException("'" + method + "' method could not be resolved on hub '" + hubName + "'.");
                var ps = m.GetParameters();
                var values = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) values[i] = args[i].ToObject(ps[i].ParameterType);
                object result;
                using (var hub = Create(d, conn))
                {
                    try { result = m.Invoke(hub, values); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
                    var task = result as Task;
                    if (task != null)
                    {
                        task.GetAwaiter().GetResult();
                        var t = task.GetType();
                        result = t.IsGenericType && t.GetGenericArguments()[0].Name != "VoidTaskResult" ? t.GetProperty("Result").GetValue(task) : null;
                    }
                }
                if (m.ReturnType != typeof(void) && m.ReturnType != typeof(Task)) reply["R"] = result == null ? JValue.CreateNull() : JToken.FromObject(result);
            }
            catch (Exception e)
            {
                reply["E"] = _config.EnableDetailedErrors ? e.Message
                    : "There was an error invoking Hub method '" + hubName + "." + method + "'.";
            }
            return reply.ToString(Formatting.None);
        }

        private static void Json(HttpContext ctx, string json)
        {
            string callback = _config.EnableJSONP ? Param(ctx.Request, "callback") : null;
            if (!string.IsNullOrEmpty(callback) && Regex.IsMatch(callback, @"^[\w.$\[\]]+$"))
            {
                ctx.Response.ContentType = "application/javascript; charset=utf-8";
                ctx.Response.Write(callback + "(" + json + ");");
                return;
            }
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.Write(json);
        }

        private static void Fail(HttpResponse res, int status, string message)
        {
            res.StatusCode = status;
            res.ContentType = "text/plain; charset=utf-8";
            res.Write(message);
        }

        /// <summary>The /signalr/hubs script for the jQuery client: $.connection.hub and $.connection.&lt;hub&gt;.client/.server.</summary>
        private static string ProxyScript(string url)
        {
            var hubs = HubRegistry.All.ToDictionary(h => h.Name, h => h.Methods.Select(g => g.Key).ToArray());
            return @"(function ($) {
if (typeof ($.signalR) !== 'function') { throw new Error('SignalR: load jquery.signalR before ~/signalr/hubs.'); }
var hubs = " + JsonConvert.SerializeObject(hubs) + @";
function camel(s) { return s.charAt(0).toLowerCase() + s.slice(1); }
$.hubConnection.prototype.createHubProxies = function () {
  var conn = this, proxies = {};
  function bind(on) {
    $.each(proxies, function (_, hub) { $.each(hub.client, function (m, f) {
      if (typeof f === 'function') { if (on) { hub.on(m, function () { return f.apply(hub, arguments); }); } else { hub.off(m); } } }); });
  }
  conn.starting(function () { bind(true); }).disconnected(function () { bind(false); });
  $.each(hubs, function (name, methods) {
    var p = proxies[camel(name)] = conn.createHubProxy(name);
    p.client = {}; p.server = {};
    $.each(methods, function (_, m) { p.server[camel(m)] = function () { return p.invoke.apply(p, $.merge([m], $.makeArray(arguments))); }; });
  });
  return proxies;
};
$.signalR.hub = $.hubConnection(" + JsonConvert.ToString(url) + @", { useDefaultPath: false });
$.extend($.signalR, $.signalR.hub.createHubProxies());
}(window.jQuery));
";
        }
    }
}
