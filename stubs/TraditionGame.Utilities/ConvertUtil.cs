// Stand-in for the maker's TraditionGame.Utilities ConvertUtil: null/DBNull-safe conversions.
using System;

namespace TraditionGame.Utilities
{
    public static class ConvertUtil
    {
        private static bool Empty(object o) { return o == null || o is DBNull; }
        public static int ToInt(object o) { return Empty(o) ? 0 : Convert.ToInt32(o); }
        public static long ToLong(object o) { return Empty(o) ? 0L : Convert.ToInt64(o); }
        public static bool ToBool(object o) { return !Empty(o) && Convert.ToBoolean(o); }
        public static string ToString(object o) { return Empty(o) ? string.Empty : Convert.ToString(o); }
    }
}
