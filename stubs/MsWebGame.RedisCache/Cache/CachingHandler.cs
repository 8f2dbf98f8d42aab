// Stand-in for the maker's MsWebGame.RedisCache CachingHandler: key naming and list caching over RedisCacheProvider.
using System.Collections.Generic;

namespace MsWebGame.RedisCache.Cache
{
    public sealed class CachingHandler
    {
        public static readonly CachingHandler Instance = new CachingHandler();
        private readonly RedisCacheProvider _provider = new RedisCacheProvider();

        private CachingHandler() { }

        public string GeneralRedisKey(string prefix, string name) { return prefix + ":" + name; }

        public List<T> GetListCache<T>(string key) { return _provider.Get<List<T>>(key); }

        public bool AddListCache<T>(string key, List<T> list, int seconds) { return _provider.SetSecond(key, list, seconds); }
    }
}
