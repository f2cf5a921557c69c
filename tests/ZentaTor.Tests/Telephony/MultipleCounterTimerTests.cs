/*
 * Two NUnit tests of the MultipleCounterTimer that GetTimer returns for a type. The first
 * registers capsules from eight threads at once and checks that none throws and all 400 are kept,
 * then unregisters them. The second stops a firing timer without waiting, restarts it at once, and
 * checks the firings over 3 s.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using ZentaTor.APE.Misc;

namespace ZentaTor.Tests.Telephony
{
    [TestFixture]
    public class MultipleCounterTimerTests
    {
        [Test]
        public void CapsulesRegisteredAtOnceWithEqualCountersAreAllKept()
        {
            // Served subscriptions that arrive together register equal expiry counters from
            // several threads.
            MultipleCounterTimer timer = MultipleCounterTimer.GetTimer(GetType());
            ConcurrentBag<CallbackCapsule> capsules = new ConcurrentBag<CallbackCapsule>();
            ConcurrentBag<Exception> errors = new ConcurrentBag<Exception>();
            // The barrier releases all eight workers together, so their registrations overlap.
            Barrier start = new Barrier(8);
            Parallel.For(0, 8, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i =>
            {
                start.SignalAndWait();
                for (int n = 0; n < 50; n++)
                {
                    CallbackCapsule capsule = new CallbackCapsule(args => new MethodInvocationResult(), null, null);
                    try
                    {
                        // Each thread uses the same 50 counter values, so each value is registered
                        // eight times.
                        timer.RegisterCapsule(capsule, new MultipleCounterTimerCounter(TimeSpan.FromSeconds(3600 + n)));
                        // Added only after RegisterCapsule returns, so 400 (8 × 50) counts only
                        // successful registrations.
                        capsules.Add(capsule);
                    }
                    catch (Exception e)
                    {
                        errors.Add(e);
                    }
                }
            });
            foreach (CallbackCapsule capsule in capsules)
                timer.UnregisterCapsule(capsule);
            CollectionAssert.IsEmpty(errors);
            Assert.AreEqual(400, capsules.Count);
        }

        [Test]
        public void AStartRightAfterAStopThatDoesNotWaitLeavesOneWorker()
        {
            MultipleCounterTimer timer = MultipleCounterTimer.GetTimer(typeof(MultipleCounterTimerCounter));
            int fired = 0;
            CallbackCapsule capsule = new CallbackCapsule(args => { Interlocked.Increment(ref fired); return new MethodInvocationResult(); }, null, null);
            timer.RegisterCapsule(capsule, new MultipleCounterTimerCounter(timer.TimerResolution));
            timer.Start();
            Thread.Sleep(1200);
            using (ManualResetEvent stopped = new ManualResetEvent(false))
            {
                // Stop gets the event but is not waited on, so Start runs while the old worker may
                // still be ending.
                timer.Stop(stopped);
                timer.Start();
                // Read after the restart, so only firings in the 3 s window count.
                int before = fired;
                Thread.Sleep(3000);
                MultipleCounterTimer.RemoveTimer(typeof(MultipleCounterTimerCounter));
                // One worker fires every resolution step, 6 times in 3 s; two would fire 12.
                Assert.LessOrEqual(fired - before, 7);
                // The event must be set by now, so the stopped worker did end.
                Assert.IsTrue(stopped.WaitOne(0));
            }
        }
    }
}
