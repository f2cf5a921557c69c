using System;
using System.Collections.Concurrent;
using NUnit.Framework;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;

namespace ZentaTor.Tests.Messaging
{
    /// <summary>
    /// Records what a ContentManager reports to its host; WaitFor takes reports until one matches.
    /// </summary>
    class ReportSink : IUpdatedEvent, ICalendarEvent
    {
        const int WaitMs = 10000;
        readonly BlockingCollection<object> _Reports = new BlockingCollection<object>();
        public void Updated(IFolder folder, int page) { _Reports.Add(Tuple.Create(folder, page)); }
        public void Updated(ICalendarCollection calendars) { _Reports.Add(calendars); }

        public T WaitFor<T>(Func<T, bool> match) where T : class
        {
            object report;
            while (_Reports.TryTake(out report, WaitMs))
                if (report is T && match((T)report))
                    return (T)report;
            Assert.Fail("No matching " + typeof(T).Name + " reported in time");
            return null;
        }
    }
}
