/*
 * Sets up the OWIN pipeline for a SignalR host. It tunes the global SignalR timeouts and buffer
 * size, adds a CORS policy built from app settings, and maps the hubs. Finally it reads the Redis
 * handler singleton. The CORS middleware has to be registered before MapSignalR so that
 * cross-origin requests are checked before they reach the hubs.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Owin;
using System;
using System.Configuration;
using System.Threading.Tasks;

using System.Web.Cors;

namespace Md5LuckyDice.Server.App_Start
{
    public class Startup
    {
        /// <summary>
        /// Lazy builds the options once, but PolicyResolver runs per request and re-reads
        /// AllowedDomains each time. The setting must exist. Entries are trimmed, so "a, b" allows
        /// both origins.
        /// </summary>
        private static readonly Lazy<CorsOptions> SignalrCorsOptions = new Lazy<CorsOptions>(() =>
                                                                            new CorsOptions
                                                                            {
                                                                                PolicyProvider = new CorsPolicyProvider
                                                                                {
                                                                                    PolicyResolver = context =>
                                                                                    {
                                                                                        // Browsers reject a wildcard origin when credentials
                                                                                        // are allowed, so SupportsCredentials only works
                                                                                        // with the explicit origin list added below.
                                                                                        var policy = new CorsPolicy
                                                                                        {
                                                                                            AllowAnyMethod = true,
                                                                                            AllowAnyHeader = true,
                                                                                            SupportsCredentials = true
                                                                                        };

                                                                                        foreach (var domain in ConfigurationManager.AppSettings["AllowedDomains"].Split(','))
                                                                                            policy.Origins.Add(domain.Trim());

                                                                                        return Task.FromResult(policy);
                                                                                    }
                                                                                }
                                                                            });

        public void Configuration(IAppBuilder app)
        {
            // ConnectionTimeout of 110 seconds is how long a transport connection is held open
            // before it is recycled.
            GlobalHost.Configuration.ConnectionTimeout = TimeSpan.FromSeconds(110);
            // Setting DisconnectTimeout also resets KeepAlive to a third of it, so KeepAlive must
            // be assigned after this line.
            GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromSeconds(30);
            // SignalR requires KeepAlive to be at most a third of DisconnectTimeout; 10 is exactly
            // 30 / 3, so raising this or lowering DisconnectTimeout makes the assignment throw.
            GlobalHost.Configuration.KeepAlive = TimeSpan.FromSeconds(10);
            GlobalHost.Configuration.DefaultMessageBufferSize = 200;
            
            var hubConfig = new HubConfiguration()
            {
                EnableJSONP = false,
                EnableDetailedErrors = true,
                EnableJavaScriptProxies = true
            };
            // Must come before MapSignalR, or hub requests would bypass the CORS policy.
            app.UseCors(SignalrCorsOptions.Value);
            app.MapSignalR(hubConfig);
            // The value is never used; reading Instance only makes the handler singleton get
            // constructed during startup.
            var instance = Handlers.Md5LuckyDiceRedisHandler.Instance;
        }

    }
}
