/*
 * Maps keys to values held only through weak references, so cached values can still be garbage
 * collected. A lookup gives null for a missing key or a collected value. Finding a collected value
 * triggers CleanUp, which drops every dead entry, and until then Count includes dead entries.
 */
using System.Collections.Generic;

namespace DesktopClient.Tray.Utils
{
    internal class WeakReferenceCache<TKey, TValue> where TValue : class
    {
        private readonly Dictionary<TKey, System.WeakReference<TValue>> _cache = new Dictionary<TKey, System.WeakReference<TValue>>();

        public int Count => _cache.Count;

        public void CleanUp()
        {
            TValue value = default(TValue);
            List<TKey> unusedKeys = new List<TKey>();

            // Keys are gathered first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated.
            foreach (var keyPair in _cache)
            {
                if (!keyPair.Value.TryGetTarget(out value))
                    unusedKeys.Add(keyPair.Key);
            }

            foreach (var key in unusedKeys)
                _cache.Remove(key);
        }

        public TValue this[TKey index]
        {
            get { return GetValue(index); }
            set
            {
                // Assigning null is ignored and keeps any existing entry, so null is never stored.
                if (value == null)
                    return;

                _cache[index] = new System.WeakReference<TValue>(value);
            }
        }

        private TValue GetValue(TKey index)
        {
            System.WeakReference<TValue> val = null;
            if (_cache.TryGetValue(index, out val))
            {
                TValue retValue = default(TValue);
                if (val.TryGetTarget(out retValue))
                {
                    return retValue;
                }
                else
                {
                    this.CleanUp();
                    return null;
                }
            }
            return null;
        }
    }
}
