// Stand-in for the maker's TraditionGame.Utilities.Utils RandomUtil: unbiased cryptographic random numbers.
using System;
using System.Security.Cryptography;

namespace TraditionGame.Utilities.Utils
{
    public static class RandomUtil
    {
        private static readonly RNGCryptoServiceProvider Rng = new RNGCryptoServiceProvider();

        /// <summary>Uniform value in 0..max-1 (rejection sampling, no modulo bias).</summary>
        public static int NextByte(int max)
        {
            if (max <= 0) throw new ArgumentOutOfRangeException("max");
            ulong limit = 4294967296UL - 4294967296UL % (ulong)max;
            var buf = new byte[4];
            while (true)
            {
                lock (Rng) Rng.GetBytes(buf);
                ulong v = BitConverter.ToUInt32(buf, 0);
                if (v < limit) return (int)(v % (ulong)max);
            }
        }
    }
}
