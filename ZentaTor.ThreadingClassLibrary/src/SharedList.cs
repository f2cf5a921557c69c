using System;
using System.Collections.Generic;
using System.Threading;

namespace ZentaTor.ThreadingClassLibrary
{
    /// <summary>
    /// A list guarded by one lock. Callers read it through snapshot copies.
    /// </summary>
    public class SharedList<T>
    {
        private readonly List<T> _List = new List<T>();
        private readonly WaitHandle _Terminate;

        public SharedList()
            : this(null)
        {
        }

        public SharedList(WaitHandle terminate)
        {
            _Terminate = terminate;
        }

        public void Add(T item)
        {
            lock (_List)
            {
                _List.Add(item);
                Monitor.PulseAll(_List);
            }
        }

        public bool Remove(T item)
        {
            lock (_List)
                return _List.Remove(item);
        }

        public int Count
        {
            get { lock (_List) return _List.Count; }
        }

        public List<T> Copy()
        {
            lock (_List)
                return new List<T>(_List);
        }

        /// <summary>
        /// Waits up to timeout_ms for the list to hold an item and returns a copy of it; returns
        /// null on time-out or once the terminate handle is set.
        /// </summary>
        public List<T> WaitUntilNotEmpty(int timeout_ms)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout_ms);
            lock (_List)
            {
                while (_List.Count == 0)
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || _Terminate != null && _Terminate.WaitOne(0, false))
                        return null;
                    Monitor.Wait(_List, Math.Min(left, 50));
                }
                return new List<T>(_List);
            }
        }
    }
}
