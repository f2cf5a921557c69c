using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using ZentaTor.ThreadingClassLibrary;

namespace ZentaTor.Tests.Threading
{
    [TestFixture]
    public class ThreadingTests
    {
        [Test]
        public void PopFrontWaitsForAPushInFifoOrder()
        {
            SyncQueue<string> queue = new SyncQueue<string>(new ManualResetEvent(false));
            Task<string> first = Task.Run(() => queue.PopFront());
            // Still running after 100 ms shows PopFront blocks on an empty queue.
            Assert.IsFalse(first.Wait(100));
            queue.PushBack("a");
            queue.PushBack("b");
            Assert.IsTrue(first.Wait(1000));
            Assert.AreEqual("a", first.Result);
            Assert.AreEqual("b", queue.PopFront());
            Assert.IsFalse(queue.Pending());
        }

        [Test]
        public void PopFrontGivesNullOnceTerminateIsSet()
        {
            ManualResetEvent terminate = new ManualResetEvent(false);
            SyncQueue<string> queue = new SyncQueue<string>(terminate);
            Task<string> waiting = Task.Run(() => queue.PopFront());
            // Gives PopFront time to block, so the terminate wake-up is what ends the wait.
            Thread.Sleep(50);
            terminate.Set();
            Assert.IsTrue(waiting.Wait(1000));
            Assert.IsNull(waiting.Result);
            // Items left behind are not handed out after termination.
            queue.PushBack("late");
            Assert.IsNull(queue.PopFront());
            // The late item stays queued; only Clear removes it.
            Assert.AreEqual(1, queue.Count);
            queue.Clear();
            Assert.AreEqual(0, queue.Count);
        }

        [Test]
        public void ListWaitGivesNullOnTimeoutAndACopyOnceAnItemArrives()
        {
            SharedList<int> list = new SharedList<int>();
            // A timeout gives null, not an empty list.
            Assert.IsNull(list.WaitUntilNotEmpty(50));
            Task<List<int>> waiting = Task.Run(() => list.WaitUntilNotEmpty(5000));
            Thread.Sleep(50);
            list.Add(7);
            Assert.IsTrue(waiting.Wait(1000));
            Assert.AreEqual(new[] { 7 }, waiting.Result);
            // Clearing the returned list leaves the shared one intact, so the caller gets a copy.
            waiting.Result.Clear();
            Assert.AreEqual(1, list.Count);
        }

        [Test]
        public void DictionaryLockIsReentrantAndKeepsOtherThreadsOut()
        {
            ManualResetEvent terminate = new ManualResetEvent(false);
            SharedDictionary<string, string> dictionary = new SharedDictionary<string, string>(terminate);
            // A missing key reads as null instead of throwing.
            Assert.IsNull(dictionary["missing"]);
            dictionary.Lock();
            dictionary.Lock();
            dictionary.Add("k", "v");
            // Lock nests: after one Unlock of two Locks, other threads still wait.
            dictionary.Unlock();
            Task<string> reader = Task.Run(() => dictionary["k"]);
            Assert.IsFalse(reader.Wait(100));
            dictionary.Unlock();
            Assert.IsTrue(reader.Wait(1000));
            Assert.AreEqual("v", reader.Result);
        }

        [Test]
        public void DictionaryWaitGivesNullOnceTerminateIsSet()
        {
            ManualResetEvent terminate = new ManualResetEvent(false);
            SharedDictionary<int, int> dictionary = new SharedDictionary<int, int>(terminate);
            // No timeout here; only terminate ends the wait.
            Task<Dictionary<int, int>> waiting = Task.Run(() => dictionary.WaitUntilNotEmpty());
            Thread.Sleep(50);
            terminate.Set();
            Assert.IsTrue(waiting.Wait(1000));
            Assert.IsNull(waiting.Result);
        }
    }
}
