// Stand-in for the public hub API of ASP.NET SignalR 2 (Microsoft.AspNet.SignalR.Core):
// Hub, GlobalHost, HubConfiguration, IHubContext, HubName/HubMethodName attributes and the
// dynamic client proxies. Only the members the application uses.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub : IDisposable
    {
        public HubCallerConnectionContext Clients { get; set; }
        public HubCallerContext Context { get; set; }

        public virtual Task OnConnected() { return Done; }
        public virtual Task OnDisconnected(bool stopCalled) { return Done; }
        public virtual Task OnReconnected() { return Done; }

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }

        internal static readonly Task Done = Task.FromResult<object>(null);
    }

    public class HubConfiguration
    {
        public bool EnableJSONP { get; set; }
        public bool EnableDetailedErrors { get; set; }
        public bool EnableJavaScriptProxies { get; set; } = true;
    }

    public interface IHubContext
    {
        HubConnectionContext Clients { get; }
    }

    public static class GlobalHost
    {
        public static readonly SignalRConfiguration Configuration = new SignalRConfiguration();
        public static readonly ConnectionManager ConnectionManager = new ConnectionManager();
    }
}

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public class SignalRConfiguration
    {
        private TimeSpan _disconnect = TimeSpan.FromSeconds(30);
        public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(110);
        public TimeSpan? KeepAlive { get; set; } = TimeSpan.FromSeconds(10);
        public int DefaultMessageBufferSize { get; set; } = 1000;

        /// <summary>Setting it also sets KeepAlive to a third of it, like the real server.</summary>
        public TimeSpan DisconnectTimeout
        {
            get { return _disconnect; }
            // Any value is accepted here; the SignalR 2 setter throws for a disconnect timeout
            // under six seconds.
            set { _disconnect = value; KeepAlive = TimeSpan.FromTicks(value.Ticks / 3); }
        }
    }

    public class ConnectionManager
    {
        public IHubContext GetHubContext<T>() where T : Hub { return new HubContext(HubRegistry.Get(typeof(T))); }

        private sealed class HubContext : IHubContext
        {
            public HubContext(HubDescriptor hub) { Clients = new HubConnectionContext(hub, null); }
            public HubConnectionContext Clients { get; private set; }
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName) { HubName = hubName; }
        public string HubName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public sealed class HubMethodNameAttribute : Attribute
    {
        public HubMethodNameAttribute(string methodName) { MethodName = methodName; }
        public string MethodName { get; private set; }
    }

    public class HubCallerContext
    {
        public HubCallerContext(string connectionId) { ConnectionId = connectionId; }
        public string ConnectionId { get; private set; }
    }

    /// <summary>Clients of one hub, as seen from outside a hub call (IHubContext.Clients).</summary>
    public class HubConnectionContext
    {
        internal readonly HubDescriptor Hub;
        internal readonly string CallerId;

        internal HubConnectionContext(HubDescriptor hub, string callerId) { Hub = hub; CallerId = callerId; }

        public dynamic All { get { return Proxy(c => true, true); } }
        public dynamic Client(string connectionId) { return Proxy(c => c.Id == connectionId, false); }

        /// <summary>Broadcasts reach only connections subscribed to the hub; targeted sends reach any.</summary>
        internal dynamic Proxy(Func<Connection, bool> filter, bool broadcast)
        {
            return new ClientProxy(Hub, broadcast ? (c => c.Hubs.Contains(Hub.Name) && filter(c)) : filter);
        }
    }

    /// <summary>Clients of one hub, as seen inside a hub call (Hub.Clients).</summary>
    public class HubCallerConnectionContext : HubConnectionContext
    {
        internal HubCallerConnectionContext(HubDescriptor hub, string callerId) : base(hub, callerId) { }

        public dynamic Caller { get { return Proxy(c => c.Id == CallerId, false); } }
    }

    /// <summary>Any method called on it queues {"H","M","A"} for the matching connections.</summary>
    internal sealed class ClientProxy : DynamicObject
    {
        private readonly HubDescriptor _hub;
        private readonly Func<Connection, bool> _filter;

        public ClientProxy(HubDescriptor hub, Func<Connection, bool> filter) { _hub = hub; _filter = filter; }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            ConnectionStore.Send(_hub, binder.Name, args, _filter);
            result = Hub.Done;
            return true;
        }
    }
}
