// Stand-in for the maker's MsWebGame.RedisCache RedisCacheProvider: JSON values in Redis through one shared
// StackExchange.Redis connection (address from appSettings "RedisServer", default 127.0.0.1:6380).
using System;
using System.Configuration;
using System.Linq;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace MsWebGame.RedisCache.Cache
{
    public class RedisCacheProvider
    {
        private static readonly Lazy<ConnectionMultiplexer> Mux = new Lazy<ConnectionMultiplexer>(() =>
        {
            string addr = ConfigurationManager.AppSettings["RedisServer"];
            if (string.IsNullOrWhiteSpace(addr)) addr = "127.0.0.1:6380";
            return ConnectionMultiplexer.Connect(addr + ",abortConnect=false,allowAdmin=true");
        });

        private static IDatabase Db { get { return Mux.Value.GetDatabase(); } }

        public T Get<T>(string key)
        {
            RedisValue v = Db.StringGet(key);
            return v.IsNullOrEmpty ? default(T) : JsonConvert.DeserializeObject<T>(v);
        }

        public bool Set<T>(string key, T value) { return Db.StringSet(key, JsonConvert.SerializeObject(value)); }

        public bool SetSecond<T>(string key, T value, int seconds)
        {
            return Db.StringSet(key, JsonConvert.SerializeObject(value), TimeSpan.FromSeconds(seconds));
        }

        public bool Exists(string key) { return Db.KeyExists(key); }

        public bool Remove(string key) { return Db.KeyDelete(key); }

        /// <summary>The keys matching a Redis glob pattern (e.g. "TaiXiuMD5:*").</summary>
        public string[] Keys(string pattern)
        {
            var server = Mux.Value.GetServer(Mux.Value.GetEndPoints().First());
            return server.Keys(Db.Database, pattern).Select(k => (string)k).ToArray();
        }
    }
}
