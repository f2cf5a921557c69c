/*
 * NUnit test checking that MultipleCounterTimerCounter instances built from equal TimeSpans
 * compare equal through Equals and ==, while different spans compare unequal through Equals and
 * !=, and null differs from an instance.
 */
using System;
using NUnit.Framework;
using Thread = System.Threading.Thread;

namespace ZentaTor.APE.Misc
{
    [TestFixture]
    public class MultipleCounterTimerCounterTest
    {
        [Test]
        public void EqualityOperatorTest()
        {
            // 1 test positive
            MultipleCounterTimerCounter ts1 = new MultipleCounterTimerCounter(new TimeSpan());
            MultipleCounterTimerCounter ts2 = new MultipleCounterTimerCounter(new TimeSpan());
            Assert.AreEqual(ts1, ts2);

            // 2 test negative
            MultipleCounterTimerCounter ts3 = new MultipleCounterTimerCounter(new TimeSpan(1));
            Assert.AreNotEqual(ts1, ts3);

            Assert.IsTrue(ts1 == ts2);
            Assert.IsTrue(ts2 != ts3);
            Assert.AreNotEqual(null, ts2);
            Assert.AreNotEqual(ts2, null);
            // Two nulls compare equal inside Assert.AreEqual itself; no counter is involved here.
            Assert.AreEqual(null, null);
        }
    }
}
