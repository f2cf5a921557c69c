using System.Collections.Generic;
using System.Threading;

namespace ZentaTor.ThreadingClassLibrary
{
    /// <summary>
    /// A FIFO shared between threads. PopFront blocks until an item arrives and returns null
    /// as soon as the terminate handle is set, even when items are still queued.
    /// </summary>
    public class SyncQueue<T> where T : class
    {
        private readonly Queue<T> _Queue = new Queue<T>();
        private readonly AutoResetEvent _ItemAdded = new AutoResetEvent(false);
        private readonly WaitHandle _Terminate;

        public SyncQueue(WaitHandle terminate)
        {
            _Terminate = terminate;
        }

        public void PushBack(T item)
        {
            lock (_Queue)
                _Queue.Enqueue(item);
            _ItemAdded.Set();
        }

        public T PopFront()
        {
            WaitHandle[] handles = new WaitHandle[] { _Terminate, _ItemAdded };
            while (true)
            {
                if (_Terminate.WaitOne(0, false))
                    return null;
                lock (_Queue)
                {
                    if (_Queue.Count > 0)
                    {
                        T item = _Queue.Dequeue();
                        // Hands the wake-up on to another consumer while items remain.
                        if (_Queue.Count > 0)
                            _ItemAdded.Set();
                        return item;
                    }
                }
                WaitHandle.WaitAny(handles);
            }
        }

        public bool Pending()
        {
            return Count > 0;
        }

        public int Count
        {
            get { lock (_Queue) return _Queue.Count; }
        }

        public void Clear()
        {
            lock (_Queue)
                _Queue.Clear();
        }
    }
}
