// Stand-in for the maker's TraditionGame.Utilities.Caching CacheCounter: in-memory per-key action counter over a time window.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TraditionGame.Utilities.Caching
{
    public static class CacheCounter
    {
        private class Window { public DateTime Expires; public int Count; }
        private static readonly Dictionary<string, Window> Windows = new Dictionary<string, Window>();

        /// <summary>How many times key did action within the current window of the given length, this call included.</summary>
        public static int CheckAccountActionFrequencyMiliSecond(string key, double milliseconds, string action)
        {
            var now = DateTime.UtcNow;
            string k = action + "|" + key;
            lock (Windows)
            {
                if (Windows.Count > 10000)
                    foreach (var old in Windows.Where(x => x.Value.Expires <= now).Select(x => x.Key).ToList()) Windows.Remove(old);
                Window w;
                if (!Windows.TryGetValue(k, out w) || w.Expires <= now)
                    Windows[k] = w = new Window { Expires = now.AddMilliseconds(milliseconds) };
                return ++w.Count;
            }
        }
    }
}
