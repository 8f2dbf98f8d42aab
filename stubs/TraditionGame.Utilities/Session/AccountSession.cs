// Stand-in for the maker's TraditionGame.Utilities.Session AccountSession: a plain stand-in for the portal sign-in.
// The player comes from the current request: accountId / accountName / deviceType in the query string, else cookies.
using System.Web;

namespace TraditionGame.Utilities.Session
{
    public static class AccountSession
    {
        public static long AccountID { get { long v; return long.TryParse(Read("accountId"), out v) && v > 0 ? v : 0; } }
        public static string AccountName { get { return Read("accountName"); } }
        public static int DeviceType { get { int v; return int.TryParse(Read("deviceType"), out v) ? v : 0; } }

        private static string Read(string name)
        {
            var ctx = HttpContext.Current;
            if (ctx == null) return null;
            try
            {
                string v = ctx.Request.QueryString[name];
                if (string.IsNullOrEmpty(v)) { var c = ctx.Request.Cookies[name]; v = c == null ? null : c.Value; }
                return string.IsNullOrEmpty(v) ? null : v;
            }
            catch (HttpException) { return null; } // no request in this context
        }
    }
}
