using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NUnit.Framework;
using ZentaTor.LogUtils;

namespace ZentaTor.Tests.LogUtils
{
    public enum LogTestCategories : short
    {
        First = 0,
        Second = 1,
    }

    [TestFixture]
    public class ApplicationLogTests
    {
        [OneTimeSetUp]
        public void UseALocalEventLog()
        {
            // Mono keeps entries only with a local event log; it is read on each EventLog call.
            string dir = Path.Combine(Path.GetTempPath(), "zentator-eventlog-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
        }

        static string[] _Written(params Action<string>[] writes)
        {
            // A fresh tag picks out this call's entries from a log shared with other tests. The
            // index suffix records the order of the writes, so the expected arrays name which
            // writes got through.
            string tag = Guid.NewGuid().ToString("N");
            for (int i = 0; i < writes.Length; i++)
                writes[i](tag + " " + i);
            return new EventLog("ZentaTor Applications").Entries.Cast<EventLogEntry>()
                .Where(e => e.Message.StartsWith(tag)).Select(e => e.Message.Substring(tag.Length + 1)).ToArray();
        }

        static Action<string> _At(LogDetailLevel level)
        {
            return message => ApplicationLog<LogTestCategories>.WriteEntry(message, level, LogTestCategories.Second);
        }

        /// <summary>
        /// The indexes follow the order of the writes: 0 Minimal, 1 Debug, 2 Error, 3 Extended.
        /// </summary>
        [TestCase(LogDetailLevel.Basic, new[] { "0", "2" })]
        [TestCase(LogDetailLevel.Extended, new[] { "0", "1", "2", "3" })]
        [TestCase(LogDetailLevel.None, new string[0])]
        public void EntriesAreFilteredByTheLogLevel(LogDetailLevel log_level, string[] expected)
        {
            ApplicationLog<LogTestCategories>.LogLevel = log_level;
            // The callers' names stand for Basic (Minimal, Error) and Extended (Debug).
            Assert.AreEqual(expected, _Written(_At(LogDetailLevel.Minimal), _At(LogDetailLevel.Debug),
                _At(LogDetailLevel.Error), _At(LogDetailLevel.Extended)));
        }

        [Test]
        public void AnEntryKeepsItsCategoryIdAndTypeAndAnEmptyOneIsDropped()
        {
            ApplicationLog<LogTestCategories>.LogLevel = LogDetailLevel.Basic;
            string tag = Guid.NewGuid().ToString("N");
            // Second is 1, so the entry's CategoryNumber is 1, and the event id of 42 becomes its
            // InstanceId.
            ApplicationLog<LogTestCategories>.WriteEntry(tag, LogDetailLevel.Basic, LogTestCategories.Second, 42, EventLogEntryType.Warning);
            ApplicationLog<LogTestCategories>.WriteEntry("", LogDetailLevel.Basic, LogTestCategories.Second);
            EventLogEntry entry = new EventLog("ZentaTor Applications").Entries.Cast<EventLogEntry>().Single(e => e.Message == tag);
            Assert.AreEqual(1, entry.CategoryNumber);
            Assert.AreEqual(42, entry.InstanceId);
            Assert.AreEqual(EventLogEntryType.Warning, entry.EntryType);
            // The empty write made above must leave no entry at all, not even one with an empty
            // message.
            Assert.IsFalse(new EventLog("ZentaTor Applications").Entries.Cast<EventLogEntry>().Any(e => e.Message == ""));
        }
    }
}
