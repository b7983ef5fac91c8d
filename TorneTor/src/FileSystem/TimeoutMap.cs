/*
 * Caches values per key with a fixed lifetime counted from the last Add. Expired entries are
 * purged lazily on each Get or Values read rather than by a timer. Null values are never stored,
 * and a key that is missing or expired reads as default(V).
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.FileSystem
{
    internal class TimeoutMap<K, V>
    {
        private readonly TimeSpan timeout;
        private readonly ConcurrentDictionary<K, CachedElement> cache = new ConcurrentDictionary<K, CachedElement>();

        public TimeoutMap(TimeSpan timeout)
        {
            this.timeout = timeout;
        }

        public V Get(K key)
        {
            CleanUp();

            CachedElement value;
            if (cache.TryGetValue(key, out value))
            {
                return value.Value;
            }
            return default(V);
        }

        public IEnumerable<V> Values
        {
            get
            {
                CleanUp();
                return cache.Values.Select(c => c.Value);
            }
        }

        private void CleanUp()
        {
            DateTime now = DateTime.Now;
            // ConcurrentDictionary allows removal while it is being enumerated, so expired keys
            // are removed during the same scan.
            foreach (var key in cache.Where(v => now > v.Value.ExpiryDate).Select(v => v.Key))
            {
                cache.TryRemove(key, out _);
            }
        }

        public void Add(K key, V value)
        {
            // Adding null leaves any existing entry for that key in place, with its old expiry.
            if (value != null)
            {
                // Overwrites any entry for the key and restarts its lifetime from now.
                cache[key] = new CachedElement
                {
                    Value = value,
                    ExpiryDate = DateTime.Now + timeout,
                };
            }
        }

        private class CachedElement
        {
            public V Value { get; set; }
            public DateTime ExpiryDate { get; set; }
        }
    }
}
