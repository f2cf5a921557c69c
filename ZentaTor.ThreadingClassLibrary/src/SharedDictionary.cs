using System.Collections.Generic;
using System.Threading;

namespace ZentaTor.ThreadingClassLibrary
{
    /// <summary>
    /// A dictionary guarded by one re-entrant lock, which callers may also hold across several
    /// calls with Lock and Unlock. Reading a missing key gives default(V).
    /// </summary>
    public class SharedDictionary<K, V>
    {
        private readonly Dictionary<K, V> _Dictionary = new Dictionary<K, V>();
        private readonly WaitHandle _Terminate;

        public SharedDictionary(WaitHandle terminate)
        {
            _Terminate = terminate;
        }

        public void Lock()
        {
            Monitor.Enter(_Dictionary);
        }

        public void Unlock()
        {
            Monitor.Exit(_Dictionary);
        }

        public V this[K key]
        {
            get
            {
                V value;
                lock (_Dictionary)
                    return _Dictionary.TryGetValue(key, out value) ? value : default(V);
            }
        }

        public void Add(K key, V value)
        {
            lock (_Dictionary)
            {
                _Dictionary.Add(key, value);
                Monitor.PulseAll(_Dictionary);
            }
        }

        public bool Remove(K key)
        {
            lock (_Dictionary)
                return _Dictionary.Remove(key);
        }

        public int Count
        {
            get { lock (_Dictionary) return _Dictionary.Count; }
        }

        public Dictionary<K, V> Copy()
        {
            lock (_Dictionary)
                return new Dictionary<K, V>(_Dictionary);
        }

        /// <summary>
        /// Blocks until the dictionary holds an entry and returns a copy of it; returns null once
        /// the terminate handle is set.
        /// </summary>
        public Dictionary<K, V> WaitUntilNotEmpty()
        {
            lock (_Dictionary)
            {
                while (_Dictionary.Count == 0)
                {
                    if (_Terminate.WaitOne(0, false))
                        return null;
                    Monitor.Wait(_Dictionary, 50);
                }
                return new Dictionary<K, V>(_Dictionary);
            }
        }
    }
}
