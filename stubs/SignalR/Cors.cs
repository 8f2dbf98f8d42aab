// Stand-in for Microsoft.AspNet.Cors (System.Web.Cors.CorsPolicy) and Microsoft.Owin.Cors
// (CorsOptions, CorsPolicyProvider). The policy is applied to SignalR requests by OwinHttpModule.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Cors;

namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public bool AllowAnyMethod { get; set; }
        public bool AllowAnyHeader { get; set; }
        public bool SupportsCredentials { get; set; }
        public ICollection<string> Origins { get; } = new List<string>();
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsPolicyProvider
    {
        /// <summary>Called for every cross-origin request; receives that request.</summary>
        public Func<HttpRequest, Task<CorsPolicy>> PolicyResolver { get; set; }
    }

    public class CorsOptions
    {
        public CorsPolicyProvider PolicyProvider { get; set; }

        /// <summary>Adds the CORS headers; returns true when the request was a preflight (answered).</summary>
        internal bool Apply(HttpContext context)
        {
            var req = context.Request;
            var res = context.Response;
            string origin = req.Headers["Origin"];
            string wantMethod = req.Headers["Access-Control-Request-Method"];
            bool preflight = req.HttpMethod == "OPTIONS" && wantMethod != null;
            if (string.IsNullOrEmpty(origin) || PolicyProvider == null || PolicyProvider.PolicyResolver == null)
                return preflight;
            var policy = PolicyProvider.PolicyResolver(req).GetAwaiter().GetResult();
            if (policy == null) return preflight;
            if (!policy.Origins.Any(o => string.Equals(o, origin, StringComparison.OrdinalIgnoreCase))) return preflight;
            // A preflight the policy allows no method for is answered without CORS headers.
            if (preflight && !policy.AllowAnyMethod) return true;
            res.AppendHeader("Access-Control-Allow-Origin", origin);
            res.AppendHeader("Vary", "Origin");
            if (policy.SupportsCredentials) res.AppendHeader("Access-Control-Allow-Credentials", "true");
            if (!preflight) return false;
            res.AppendHeader("Access-Control-Allow-Methods", wantMethod);
            string wantHeaders = req.Headers["Access-Control-Request-Headers"];
            if (policy.AllowAnyHeader && !string.IsNullOrEmpty(wantHeaders))
                res.AppendHeader("Access-Control-Allow-Headers", wantHeaders);
            return true;
        }
    }
}
