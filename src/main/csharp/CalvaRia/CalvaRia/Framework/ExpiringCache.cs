/*
 * Process-wide singleton that wraps a MemoryCache; every Set gives the entry an absolute expiry
 * measured from the current local time. Get and Remove return null for absent or expired keys. The
 * typed forms cast the stored object and throw if it has another type.
 */
using System;
using System.Runtime.Caching;

namespace CalvaRia.Framework {
    public class ExpiringCache {
        public static ExpiringCache Instance { get; } = new ExpiringCache();

        private readonly ObjectCache _cache = new MemoryCache("FrameworkDefault");

        public bool Contains(string key) => _cache.Contains(key);

        public T Get<T>(string key) where T: class => (T) Get(key);

        public object Get(string key) => _cache.Get(key);    
        
        public void Set(string key, object value, TimeSpan expires) {
            CacheItemPolicy policy = new CacheItemPolicy {
                AbsoluteExpiration = DateTimeOffset.Now.Add(expires),
                Priority = CacheItemPriority.Default
            };
            _cache.Set(key, value, policy);
        }

        public void Remove(string key) => _cache.Remove(key);

        public T Remove<T>(string key) => (T) _cache.Remove(key);
    }
}
