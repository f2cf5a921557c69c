/*
 * Models time windows as a start and a finish moment, both fixed from DateTime.Now when the window
 * is built. Each window reports how long until it opens: TimeSpan.Zero means open now and
 * TimeSpan.MaxValue means it has closed for good. TimeWindows is a list of such windows. It is
 * open when any member is open, reports the shortest wait among its members, and can block the
 * calling thread until the earliest window opens or a timeout passes. The same class holds its
 * NUnit tests, which run against the real clock with sleeps, so they can fail on a slow machine.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NUnit.Framework;

namespace ZentaTor.APE.Flows.CallManagement.ClientTransaction
{
    public class TimeWindow
    {
        /// <summary>
        /// Absolute bounds, fixed at construction; the window reads as open from Start for as long
        /// as Finish is still in the future.
        /// </summary>
        private DateTime Start;
        private DateTime Finish;

        public bool WindowOpen
        {
            get
            {
                // True only when TimeUntilWindowOpens yields Zero, so a window still ahead and a
                // window closed for good (MaxValue) both read as not open.
                return TimeUntilWindowOpens == TimeSpan.Zero;
            }
        }

        public TimeSpan TimeUntilWindowOpens
        {
            get
            {
                // Reads the clock once so both comparisons use the same instant. Example: a window
                // built to open in 300 ms for 400 ms first gives about 300 ms, then Zero from 300
                // ms to 700 ms, then MaxValue after 700 ms. A window whose finish equals its start
                // never gives Zero: it counts down and then jumps straight to MaxValue.
                DateTime now = DateTime.Now;
                TimeSpan result = TimeSpan.MaxValue;

                // Once the finish has passed, result stays MaxValue, which AllWindowsMissed treats
                // as a window that can no longer open.
                if (Finish > now)
                {
                    if (Start >= now)
                    {
                        result = Start.Subtract(now);
                    }
                    else
                    {
                        result = TimeSpan.Zero;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Opens timeUntilWindowOpens from now and stays open for Length; a zero Length gives a
        /// window that never reads as open. A span that takes the time past DateTime.MaxValue makes
        /// Add throw ArgumentOutOfRangeException.
        /// </summary>
        public TimeWindow(TimeSpan timeUntilWindowOpens, TimeSpan Length)
        {
            Start = DateTime.Now.Add(timeUntilWindowOpens);
            Finish = Start.Add(Length);
        }

        /// <summary>
        /// Opens after the delay and never closes, because Finish is DateTime.MaxValue.
        /// </summary>
        public TimeWindow(TimeSpan timeUntilWindowOpens)
        {
            Start = DateTime.Now.Add(timeUntilWindowOpens);
            Finish = DateTime.MaxValue;
        }

        /// <summary>
        /// Unbounded window: Start is MinValue and Finish is MaxValue, so it reads as open at any
        /// time.
        /// </summary>
        public TimeWindow()
        {
            Start = DateTime.MinValue;
            Finish = DateTime.MaxValue;
        }
    }

    /// <summary>
    /// Marks the list class as an NUnit fixture so the test methods below run; NUnit creates it
    /// through the parameterless constructor.
    /// </summary>
    [TestFixture]
    public class TimeWindows : List<TimeWindow>
    {
        /// <summary>
        /// True when at least one member window is open; an empty list is never open.
        /// </summary>
        public bool WindowOpen
        {
            get
            {
                foreach (TimeWindow window in this)
                {
                    if (window.WindowOpen)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public TimeSpan TimeUntilWindowOpens
        {
            get
            {
                // Takes the minimum wait over all members, starting from MaxValue. An empty list,
                // or one whose windows have all closed, returns MaxValue. Example: members waiting
                // 2 s, Zero and MaxValue give Zero.
                TimeSpan result = TimeSpan.MaxValue;

                foreach (TimeWindow window in this)
                {
                    TimeSpan current = window.TimeUntilWindowOpens;
                    if (current < result)
                    {
                        result = current;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// True when no member can still open, and also for an empty list; a single window that is
        /// still ahead or open makes it false.
        /// </summary>
        public bool AllWindowsMissed
        {
            get
            {
                foreach (TimeWindow window in this)
                {
                    if (window.TimeUntilWindowOpens < TimeSpan.MaxValue)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Blocks the current thread and reports whether the wait reached a window. A timeout_ms of
        /// -1 means no cap. Otherwise a wait longer than timeout_ms is cut to timeout_ms and the
        /// result is false. Example: with one window opening in 300 ms, WaitForWindow(500) sleeps
        /// about 300 ms and returns true; with an empty list, WaitForWindow(50) sleeps 50 ms and
        /// returns false. A window that is already open gives a zero sleep and true.
        /// </summary>
        public bool WaitForWindow(int timeout_ms)
        {
            bool result = true;
            TimeSpan time_left = TimeUntilWindowOpens;
            if (timeout_ms != -1)
            {
                if (time_left.TotalMilliseconds > timeout_ms)
                {
                    time_left = new TimeSpan(0, 0, 0, 0, timeout_ms);
                    result = false;
                }
            }
            // With timeout -1 and no window left to open, time_left is MaxValue; Thread.Sleep will
            // not accept a span that long. The wait is rounded up to whole milliseconds, so it
            // does not end just before the window opens.
            Thread.Sleep(TimeSpan.FromMilliseconds(Math.Ceiling(time_left.TotalMilliseconds)));
            return result;
        }

        public TimeWindows()
            : base()
        {
        }

        /// <summary>
        /// With true, seeds the list with an unbounded TimeWindow so WindowOpen is true from the
        /// start; with false, the list starts empty.
        /// </summary>
        public TimeWindows(bool createWithOpenWindow)
        {
            if (createWithOpenWindow)
            {
                Add(new TimeWindow());
            }
        }

        #region Unit tests

        /// <summary>
        /// Checks a single window's bounds against the real clock. The 5 s cases only sample the
        /// countdown, while the 300 ms case sleeps across both opening and closing.
        /// </summary>
        [Test]
        public void UnitTest_CheckSingleWindowBounds()
        {
            TimeWindow window = new TimeWindow();
            Assert.IsTrue(window.WindowOpen, "Window with no specified bounds should always be open");
            {
                // Open window should open close to ZERO
                TimeSpan time_left = window.TimeUntilWindowOpens;
                Assert.IsTrue(time_left.TotalMilliseconds == 0, "The should be no time until an open window opens");
            }
            {
                // Opens in 5s
                window = new TimeWindow(new TimeSpan(0, 0, 0, 0, 5000));
                Assert.IsFalse(window.WindowOpen, "Window that opens in 5 seconds should not be open");
                
                // Now it's about 5 seconds till open
                TimeSpan time_left = window.TimeUntilWindowOpens;
                Assert.IsTrue(time_left.TotalMilliseconds <= 5000, "The window should be opening in less than 5 seconds");

                // But it's still more than 4.5 though
                time_left = window.TimeUntilWindowOpens;
                Assert.IsTrue(time_left.TotalMilliseconds > 4500, "The window should be opening in around 5 seconds");

            }
            {
                // Opens in 5s and lasts for 10s from that time
                window = new TimeWindow(new TimeSpan(0, 0, 0, 0, 5000), new TimeSpan(0, 0, 0, 0, 10000));
                Assert.IsFalse(window.WindowOpen, "Window that opens in 5 seconds should not be open");

                // Now it's about 5 seconds till open
                TimeSpan time_left = window.TimeUntilWindowOpens;
                Assert.IsTrue(time_left.TotalMilliseconds <= 5000, "The window should be opening in less than 5 seconds");

                // But it's still more than 4.5 though
                Assert.IsTrue(window.TimeUntilWindowOpens.TotalMilliseconds > 4500, "The window should be opening in around 5 seconds");
            }
            {
                // Opens in 300ms and lasts for 400ms from that time
                window = new TimeWindow(new TimeSpan(0, 0, 0, 0, 300), new TimeSpan(0, 0, 0, 0, 400));
                Assert.IsFalse(window.WindowOpen, "Window that opens in 300ms should not be open");
                // 310 ms puts the clock just past the 300 ms opening, still inside the 400 ms
                // length.
                Thread.Sleep(310);
                Assert.IsTrue(window.WindowOpen, "Window should be open now - may fail if your computer is not timely - try the test again");
                // Another 410 ms brings the total to about 720 ms, past the finish at 700 ms, so
                // from now on the window must report MaxValue.
                Thread.Sleep(410);
                Assert.IsFalse(window.WindowOpen, "Window should have passed");
                Assert.IsTrue(window.TimeUntilWindowOpens == TimeSpan.MaxValue, "Window should never open again");
            }
        }

        /// <summary>
        /// Repeats the single-window checks through the list wrapper, then exercises
        /// AllWindowsMissed and WaitForWindow.
        /// </summary>
        [Test]
        public void UnitTest_CheckWindowListBounds()
        {
            TimeWindows winList = new TimeWindows();
            
            {
                // All windows are open immediately
                winList.Add(new TimeWindow());
                Assert.IsTrue(winList.WindowOpen, "Window with no specified bounds should always be open");
                {
                    // Window will have to wait ZERO seconds to open
                    TimeSpan time_left = winList.TimeUntilWindowOpens;
                    Assert.IsTrue(time_left.TotalMilliseconds == 0, "The should be no time until an open window opens");
                }
            }
            {
                // Opens in 5s
                winList.Clear();
                winList.Add(new TimeWindow(new TimeSpan(0, 0, 0, 0, 5000)));
                Assert.IsFalse(winList.WindowOpen, "Window that opens in 5 seconds should not be open");

                // Now it's about 5 seconds till open
                TimeSpan time_left = winList.TimeUntilWindowOpens;
                Assert.IsTrue(time_left.TotalMilliseconds <= 5000, "The window should be opening in less than 5 seconds");

                // But it's still more than 4.5 though
                time_left = winList.TimeUntilWindowOpens;
                Assert.IsTrue(time_left.TotalMilliseconds > 4500, "The window should be opening in around 5 seconds");
            }
            {
                // Opens in 5s and lasts for 10s from that time
                winList.Clear();
                winList.Add(new TimeWindow(new TimeSpan(0, 0, 0, 0, 5000), new TimeSpan(0, 0, 0, 0, 10000)));
                Assert.IsFalse(winList.WindowOpen, "Window that opens in 5 seconds should not be open");

                // Now it's about 5 seconds till open
                TimeSpan time_left = winList.TimeUntilWindowOpens;
                Assert.IsTrue(time_left.TotalMilliseconds <= 5000, "The window should be opening in less than 5 seconds");

                // But it's still more than 4.5 though
                Assert.IsTrue(winList.TimeUntilWindowOpens.TotalMilliseconds > 4500, "The window should be opening in around 5 seconds");
            }
            {
                // Opens in 300ms and lasts for 400ms from that time
                winList.Clear();
                winList.Add(new TimeWindow(new TimeSpan(0, 0, 0, 0, 300), new TimeSpan(0, 0, 0, 0, 400)));
                Assert.IsFalse(winList.WindowOpen, "Window that opens in 300ms should not be open");
                Thread.Sleep(310);
                Assert.IsTrue(winList.WindowOpen, "Window should be open now - may fail if your computer is not timely - try the test again");
                Thread.Sleep(410);
                Assert.IsFalse(winList.WindowOpen, "Window should have passed");
                Assert.IsTrue(winList.TimeUntilWindowOpens == TimeSpan.MaxValue, "Window should never open again");
                Assert.IsTrue(winList.AllWindowsMissed, "Window should never open again");

                // Adds a window 300 ms ahead with a 100 ms length, so the list has something left
                // to open even though the first window has passed.
                winList.Add(new TimeWindow(new TimeSpan(0, 0, 0, 0, 300), new TimeSpan(0, 0, 0, 0, 100)));
                Assert.IsFalse(winList.AllWindowsMissed, "A window should open again");

                // The 300 ms wait is under the 500 ms cap, so WaitForWindow returns true and the
                // new window should be open right after.
                Assert.IsTrue(winList.WaitForWindow(500), "WaitForWindow(500)");
                Assert.IsTrue(winList.WindowOpen, "Window should be open now - may fail if your computer is not timely - try the test again");

                // With the list emptied, the wait is MaxValue, so WaitForWindow(50) sleeps only
                // the 50 ms cap and returns false.
                winList.Clear();
                Assert.IsTrue(winList.AllWindowsMissed, "There are no windows in the list that will open");
                Assert.IsFalse(winList.WaitForWindow(50), "WaitForWindow(50)");
            }
        }

        #endregion
    }
}
