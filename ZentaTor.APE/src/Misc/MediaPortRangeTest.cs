/*
 * NUnit tests for MediaPortRange. One checks that locking freezes the range and hides the
 * exclusion list. The other walks through reservation, release and exclusion over a three-port
 * range.
 */
using System;
using Description = NUnit.Framework.DescriptionAttribute;

using NUnit.Framework;

namespace ZentaTor.APE.Misc
{
	[TestFixture]
	public class MediaPortRangeTest
	{
        /// <summary>
        /// Locks twice, so one UnLock is not enough; the setters take effect only after both UnLock
        /// calls.
        /// </summary>
        [Test]
        public void LockTest()
        {
            MediaPortRange Range = new MediaPortRange();

            Range.Lock();

            Range.MinPort = 1;
            Range.MaxPort = 65534;

            Assert.AreEqual(null, Range.ExcludedPorts);
            Assert.AreEqual(50000, Range.MaxPort);
            Assert.AreEqual(45000, Range.MinPort);
            Assert.IsTrue(Range.Locked);

            Range.Lock();

            Range.MinPort = 1;
            Range.MaxPort = 65534;

            Assert.AreEqual(null, Range.ExcludedPorts);
            Assert.AreEqual(50000, Range.MaxPort);
            Assert.AreEqual(45000, Range.MinPort);


            Range.UnLock();
            Range.UnLock();

            Range.MinPort = 1;
            Range.MaxPort = 65534;

            Assert.IsNotNull(Range.ExcludedPorts);
            Assert.AreEqual(65534, Range.MaxPort);
            Assert.AreEqual(1, Range.MinPort);
        }
		
		[Test]
		public void PortReservationTest()
		{
			MediaPortRange Range = new MediaPortRange();
			
			// MinPort becomes 49998, leaving ports 49998, 49999 and 50000, so the fourth
			// reservation must fail.
			Range.MinPort = Range.MaxPort - 2;
			
			int port1 = Range.ReservePort();
			int port2 = Range.ReservePort();
			int port3 = Range.ReservePort();
			int port4 = Range.ReservePort();
			
			Assert.AreNotEqual( port1, port2 );
			Assert.AreNotEqual( port2, port3 );
			Assert.AreNotEqual( port1, port3 );
			Assert.AreEqual( -1, port4 );
			
			Assert.LessOrEqual( Range.MinPort, port1 );
			Assert.LessOrEqual( Range.MinPort, port2 );
			Assert.LessOrEqual( Range.MinPort, port3 );
			
			Assert.GreaterOrEqual( Range.MaxPort, port1 );
			Assert.GreaterOrEqual( Range.MaxPort, port2 );
			Assert.GreaterOrEqual( Range.MaxPort, port3 );
			
			Range.ReleasePort( port2 );
			// The lowest free port is the one just released, so port2 comes back as 49999.
			port2 = Range.ReservePort();
			
			Assert.AreNotEqual( -1, port2 );
			Assert.AreNotEqual( port1, port2 );
			Assert.AreNotEqual( port2, port3 );
			Assert.AreNotEqual( port1, port3 );
			
			Assert.LessOrEqual( Range.MinPort, port2 );
			Assert.GreaterOrEqual( Range.MaxPort, port2 );
			
			Range.ReleasePort( -1 );
			Range.ReleasePort( port1 );
			Range.ReleasePort( port2 );
			Range.ReleasePort( port3 );
			
			// With all three ports excluded, nothing can be reserved even though none are in use.
			Range.ExcludedPorts.Add( port1 );
			Range.ExcludedPorts.Add( port2 );
			Range.ExcludedPorts.Add( port3 );
			
			port4 = Range.ReservePort();
			Assert.AreEqual( -1, port4 );
			
			// Removing 49999 from the exclusions makes it the only candidate: the next reservation
			// gets it, so port1 equals port2, and the following two reservations fail.
			Range.ExcludedPorts.Remove( port2 );
			
			port1 = Range.ReservePort();
			port3 = Range.ReservePort();
			port4 = Range.ReservePort();
            Assert.AreEqual(-1, port4);
			Assert.AreEqual( -1, port3 );
			Assert.AreEqual( port1, port2 );
		}
	}
}
