// Stand-in for Owin (IAppBuilder), the UseCors/MapSignalR extensions and the Katana host
// Microsoft.Owin.Host.SystemWeb (OwinHttpModule): runs the owin:AppStartup class once per
// AppDomain, then answers the SignalR paths itself and leaves every other request alone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Compilation;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.Owin.Cors;

namespace Owin
{
    /// <summary>
    /// Declares no members, unlike the Owin interface, which has Properties, Use, Build and New.
    /// </summary>
    public interface IAppBuilder
    {
    }

    internal sealed class AppBuilder : IAppBuilder
    {
    }

    public static class OwinExtensions
    {
        /// <summary>
        /// Keeps the options in a static field instead of adding CORS middleware to the pipeline;
        /// the app argument is only returned.
        /// </summary>
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            SignalRHost.Cors = options;
            return app;
        }

        public static IAppBuilder MapSignalR(this IAppBuilder app, HubConfiguration configuration)
        {
            SignalRHost.Map("/signalr", configuration);
            return app;
        }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    public sealed class OwinHttpModule : IHttpModule
    {
        // Lazy caches a startup exception, so every later Init fails the same way.
        private static readonly Lazy<bool> Started = new Lazy<bool>(RunStartup, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        public void Init(HttpApplication app)
        {
            bool ignored = Started.Value;
            // After authentication, so HttpContext.Current.User (and cookies) are there for hub calls.
            app.PostAuthenticateRequest += (s, e) =>
            {
                var ctx = ((HttpApplication)s).Context;
                if (SignalRHost.Handles(ctx.Request)) { SignalRHost.Process(ctx); ((HttpApplication)s).CompleteRequest(); }
            };
        }

        public void Dispose() { }

        private static bool RunStartup()
        {
            string name = System.Configuration.ConfigurationManager.AppSettings["owin:AppStartup"];
            Type type = AppAssemblies().Select(a => a.GetType(name, false, true)).FirstOrDefault(t => t != null);
            if (type == null) throw new EntryPointNotFoundException("owin:AppStartup class '" + name + "' was not found.");
            var method = type.GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) });
            if (method == null) throw new EntryPointNotFoundException(type.FullName + " has no Configuration(IAppBuilder) method.");
            try { method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type), new object[] { new global::Owin.AppBuilder() }); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            return true;
        }

        internal static IEnumerable<Assembly> AppAssemblies()
        {
            var list = new List<Assembly>();
            try { list.AddRange(BuildManager.GetReferencedAssemblies().Cast<Assembly>()); } catch (Exception) { }
            list.AddRange(AppDomain.CurrentDomain.GetAssemblies());
            return list.Where(a => !a.IsDynamic).Distinct();
        }
    }
}
