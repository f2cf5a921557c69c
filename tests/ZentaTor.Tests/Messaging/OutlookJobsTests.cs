using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using MAPI33.MapiTypes;
using Microsoft.Office.Interop.Outlook;
using NUnit.Framework;
using ZentaTor.MessagingSystemCollaboration;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.OutlookObjects;

namespace ZentaTor.Tests.Messaging
{
    /// <summary>
    /// The Outlook jobs through ContentManager as a host drives it, on the MAPI33 stand-in's
    /// sample (MapiData.xml) with calendars around the time of the run added; the process that
    /// stands for a running Outlook is started by the Outlook stand-in's outlook.sh.
    /// </summary>
    [TestFixture, Timeout(60000)]
    public class OutlookJobsTests : ContentManagerTests
    {
        /// <summary>
        /// How long Shown polls for an item: 100 steps of 100 ms.
        /// </summary>
        const int WaitMs = 10000;
        const string Mailbox = @"\\Mailbox - Alice Smith", Contacts = Mailbox + @"\Contacts", Suppliers = Contacts + @"\Suppliers";

        string _Dir, _NoPublicStoreFile;
        Process _Outlook;

        public OutlookJobsTests() : base("ZENTATOR_MAPI_DATA", 5)
        {
        }

        /// <summary>
        /// Passed where a recurrence has no deleted or moved dates.
        /// </summary>
        static readonly DateTime[] None = new DateTime[0];

        /// <summary>
        /// Writes a local time as a UTC ISO string with a Z suffix, the form the data file's Start
        /// and End attributes take.
        /// </summary>
        static string Utc(DateTime local) { return local.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"); }

        /// <summary>
        /// Counts minutes from 1 January 1601, the unit the recurrence blob uses for its dates; for
        /// example, 2 January 1601 gives 1440.
        /// </summary>
        static int Minutes(DateTime time) { return (int)(time - new DateTime(1601, 1, 1)).TotalMinutes; }

        /// <summary>
        /// A recurrence blob as the MAPIRecurrencePatterns classes read it: frequency, first date
        /// (minutes from 1 January, for yearly) and period, the pattern's own values, end type,
        /// deleted and moved dates, and one moved occurrence's new start, end and old start.
        /// </summary>
        static byte[] Recurrence(int frequency, int first, int period, int[] own, DateTime[] deleted, DateTime[] moved, params DateTime[] exception)
        {
            // The writer is little-endian, so each short and int lands in the blob byte by byte in
            // that order.
            MemoryStream blob = new MemoryStream();
            BinaryWriter w = new BinaryWriter(blob);
            // The fourth short follows from the pattern: 0x200A gives 0 and 0x200B gives 1. A
            // pattern with one value of its own past that gives 2, because Math.Min caps it. Two
            // values of its own (the Nth weekday forms) give 3.
            foreach (short s in new short[] { 0x3004, 0x3004, (short)frequency, (short)(own.Length == 2 ? 3 : Math.Min(frequency - 0x200A, 2)), 0 })
                w.Write(s);
            // The ints, in order: first, period and a zero; the pattern's own values; four fixed
            // values ending in the deleted count; the deleted dates; the moved count and the moved
            // dates; then six fixed values. For example, the weekly Standup writes 0, 1, 0, its
            // day mask, then 0x2021, 10, 1, 0, then 0, and then the tail.
            foreach (int i in new[] { first, period, 0 }.Concat(own).Concat(new[] { 0x2021, 10, 1, deleted.Length }).Concat(deleted.Select(Minutes))
                .Concat(new[] { moved.Length }).Concat(moved.Select(Minutes)).Concat(new[] { 0, 0, 0x3006, 0x3009, 0, 0 }))
                w.Write(i);
            // The exception params come in triples, so their count divided by three is the number
            // of moved occurrences written.
            w.Write((short)(exception.Length / 3));
            foreach (DateTime t in exception)
                w.Write(Minutes(t));
            // Trailing zero padding, two bytes longer when an exception was written.
            w.Write(new byte[exception.Length > 0 ? 10 : 8]);
            return blob.ToArray();
        }

        /// <summary>
        /// Builds an appointment Message element; its busy value is written as given, and any extra
        /// attributes or child elements go in through more.
        /// </summary>
        static XElement Appointment(string subject, int busy, DateTime start, DateTime end, params object[] more)
        {
            return new XElement("Message", new XAttribute("PR_MESSAGE_CLASS", "IPM.Appointment"), new XAttribute("PR_SUBJECT", subject),
                new XAttribute("BusyStatus", busy), new XAttribute("Start", Utc(start)), new XAttribute("End", Utc(end)), more);
        }

        /// <summary>
        /// Moves the stored first occurrence a week back from the given times, so the series begins
        /// before today. It runs from that date to eight days after the given day, which keeps
        /// today inside it. The blob is stored as a hex string with no dashes.
        /// </summary>
        static XElement Recurring(string subject, int busy, DateTime start, DateTime end, int type, byte[] blob, params object[] more)
        {
            return Appointment(subject, busy, start.AddDays(-7), end.AddDays(-7), new XAttribute("IsRecurring", true), new XAttribute("RecurrenceType", type),
                new XAttribute("RecurrenceStart", Utc(start.Date.AddDays(-7))), new XAttribute("RecurrenceEnd", Utc(start.Date.AddDays(8))),
                new XAttribute("Recurrence", BitConverter.ToString(blob).Replace("-", "")), more);
        }

        [OneTimeSetUp]
        public void WriteTheDataAndStartOutlook()
        {
            // Alice's calendar gets, around now: a single appointment, a weekly one, a daily one
            // whose today's occurrence moved to now, and a daily one whose today's occurrence was
            // deleted. Bob is busy now by the free/busy data, whose blocks [now-60m, now-30m],
            // [now-30m, now+30m] and [now+2h, now+2h30m] make one entry. Today's window stays inside today.
            DateTime now = DateTime.Now, today = now.Date, start = today.AddMinutes(Math.Max(0, (int)now.TimeOfDay.TotalMinutes - 60));
            // The window is clamped to minutes 0 through 1439 of today. At 00:20 it runs from
            // 00:00 to 01:20; at 23:30 it runs from 22:30 to 23:59.
            DateTime end = today.AddMinutes(Math.Min(1439, (int)now.TimeOfDay.TotalMinutes + 60));
            // Lunch's series lies in the other half of the day.
            DateTime away = now.Hour < 12 ? today.AddHours(20) : today.AddHours(2);
            // Only alice's store's Calendar folder gets the new entries; it must occur exactly
            // once, because Single throws otherwise.
            XDocument data = XDocument.Load(Path.Combine(TestContext.CurrentContext.TestDirectory, "MapiData.xml"));
            // Standup's day mask is 1 shifted by today's DayOfWeek; on a Wednesday (3) that is 8.
            // Lunch deletes and moves today's date, and its one exception triple says the moved
            // occurrence runs over the window and used to start at away. Cancelled only deletes
            // today, so nothing of it falls now.
            data.Root.Elements("Store").Single(s => (string)s.Attribute("Owner") == "alice").Descendants("Folder")
                .Single(f => (string)f.Attribute("PR_DISPLAY_NAME") == "Calendar").Add(
                Appointment("Review", 2, start, end, new XAttribute("IsRecurring", false)),
                Recurring("Standup", 1, start, end, 2, Recurrence(0x200B, 0, 1, new[] { 1 << (int)today.DayOfWeek }, None, None)),
                Recurring("Lunch", 2, away, away.AddMinutes(30), 1, Recurrence(0x200A, 0, 1440, new int[0], new[] { today }, new[] { today }, start, end, away),
                    new XAttribute("RecurrenceUnmodified", false),
                    new XElement("Attachment", new XAttribute("PR_EXCEPTION_STARTTIME", start.ToString("s")), new XAttribute("PR_EXCEPTION_ENDTIME", end.ToString("s")))),
                Recurring("Cancelled", 2, start, end, 1, Recurrence(0x200A, 0, 1440, new int[0], new[] { today }, None), new XAttribute("RecurrenceUnmodified", false)));
            // month is the first day of the month that busy falls in. Every free/busy offset below
            // counts minutes from it, so the blocks stay correct across the day boundaries inside
            // that month.
            DateTime busy = DateTime.UtcNow.AddMinutes(-60), month = new DateTime(busy.Year, busy.Month, 1);
            XElement bob = data.Descendants("Message").Single(m => (string)m.Attribute("PR_SUBJECT") == "USER-/cn=Recipients/cn=bob");
            // The full year shifted four bits left, ORed with the month number.
            bob.SetAttributeValue("PR_FREEBUSY_BUSY_MONTHS", (busy.Year << 4) | busy.Month);
            // The six offsets make three start/end pairs: busy to busy+30, busy+30 to busy+90, and
            // busy+180 to busy+210. Since busy is now minus 60 minutes, these are the blocks
            // described above. Each offset is packed as an unsigned 16-bit value, and late in a
            // month that value passes 32767.
            bob.SetAttributeValue("PR_FREEBUSY_BUSY_EVENTS", BitConverter.ToString(new[] { 0, 30, 30, 90, 180, 210 }
                .SelectMany(m => BitConverter.GetBytes((ushort)((busy - month).TotalMinutes + m))).ToArray()).Replace("-", ""));

            // A fresh directory for each run, so parallel or leftover runs don't share data files.
            _Dir = Path.Combine(Path.GetTempPath(), "zentator-outlook-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_Dir);
            // The full data file is kept in the data-file field the base constructor's variable
            // name goes with.
            data.Save(_DataFile = Path.Combine(_Dir, "mapi.xml"));
            // The second copy drops only the Public Folders store; it is saved after the full
            // file, so the full file still holds that store.
            data.Root.Elements("Store").Single(s => (string)s.Attribute("PR_DISPLAY_NAME") == "Public Folders").Remove();
            data.Save(_NoPublicStoreFile = Path.Combine(_Dir, "mapi-no-public.xml"));

            // The process is kept so teardown can stop it.
            _Outlook = StartOutlook(300);
        }

        [OneTimeTearDown]
        public void StopOutlookAndDeleteTheData()
        {
            // The process is killed only if it is still running; calling Kill on an exited process
            // would throw.
            if (!_Outlook.HasExited)
                _Outlook.Kill();
            // Deletes both data files along with the directory.
            Directory.Delete(_Dir, true);
        }

        IFolder ConnectToTheMailbox()
        {
            _Manager.Connect(ContentDataSource.enOutlook);
            // Waits until a folder report for the mailbox root arrives, then returns that folder.
            return _Folders.WaitFor<Tuple<IFolder, int>>(r => r.Item1.FolderFullPath == Mailbox).Item1;
        }

        /// <summary>Connects and loads the first page of the folder at path, a child of the mailbox or of Contacts.</summary>
        IFolder ConnectAndOpen(string path)
        {
            // The path is not looked up as a whole. Contacts is the start, and any other path is
            // taken as one of its children, named by the text after the last backslash: Suppliers
            // gives "Suppliers".
            IFolder folder = ConnectToTheMailbox().Folders["Contacts"];
            if (path != Contacts)
            {
                // Contacts' subfolders exist only after its first sub-level is loaded and its
                // first page is reported.
                folder.PopulateFirstSubLevel();
                WaitForPage(Contacts, 0);
                folder = folder.Folders[path.Substring(path.LastIndexOf('\\') + 1)];
            }
            folder.PopulateFirstSubLevel();
            return WaitForPage(path, 0);
        }

        static string[] Names(IItemCollection items)
        {
            // Reads only the current page, as first name, a space and last name; a contact without
            // a first name comes out as its display name and a space.
            return Enumerable.Range(0, items.PageItemCount).Select(i => ((IContactData)items[i].ItemData).FirstName + " " + ((IContactData)items[i].ItemData).LastName).ToArray();
        }

        ICalendarCollection Mine(params string[] emails)
        {
            // Mining is stopped as soon as the first calendar collection arrives, so no test
            // leaves it running.
            _Manager.MineCalendar(emails, 0, 0);
            ICalendarCollection calendars = _Calendars.WaitFor<ICalendarCollection>(c => true);
            _Manager.StopMining();
            return calendars;
        }

        /// <summary>The Outlook that the manager's dispatcher made.</summary>
        ApplicationClass Application()
        {
            // Reads private fields by name. If either is renamed, GetField returns null and this
            // line throws NullReferenceException.
            object dispatcher = typeof(ContentManager).GetField("_Dispatcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_Manager);
            return (ApplicationClass)typeof(OutlookDispatcher).GetField("_Outlook", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dispatcher);
        }

        /// <summary>What Outlook shows first, once it shows something.</summary>
        OutlookItem Shown()
        {
            ApplicationClass outlook = Application();
            // Checks up to WaitMs/100 times, 100 ms apart, taking the list's lock as
            // ApplicationClass asks readers to do.
            for (int i = 0; i < WaitMs / 100; i++, Thread.Sleep(100))
                lock (outlook.Shown)
                    if (outlook.Shown.Count > 0)
                        return outlook.Shown[0];
            // Assert.Fail throws, so the return that follows is never reached; it is there only
            // because every path of the method must return a value.
            Assert.Fail("Outlook showed nothing in time");
            return null;
        }

        [Test]
        public void ConnectsToTheProfilesStoresAndDisconnects()
        {
            _Manager.Connect(ContentDataSource.enOutlook);
            Assert.IsTrue(_Manager.IsRunning());
            IFolderCollection roots = _Manager.RootFolders;
            // One root-folder report is expected for each of the three roots, and a root is one
            // with no parent.
            for (int i = 0; i < 3; i++)
                _Folders.WaitFor<Tuple<IFolder, int>>(r => r.Item1.ParentFolder == null);
            CollectionAssert.AreEquivalent(new[] { "Mailbox - Alice Smith", "Public Folders", "Address Book" }, Enumerable.Range(0, roots.Count).Select(i => roots[i].Name));

            _Manager.Disconnect();
            Assert.IsFalse(_Manager.IsRunning());
            // Disconnecting empties the same collection object read before.
            Assert.AreEqual(0, roots.Count);
        }

        [Test]
        public void TheCurrentUserIsTheProfilesUser()
        {
            _Manager.Connect(ContentDataSource.enOutlook);
            IOOMContactData user = (IOOMContactData)_Manager.CurrentUser;
            Assert.AreEqual("Alice Smith", user.FirstName + " " + user.LastName);
            Assert.AreEqual("alice@acme.example", user.Email);
            Assert.AreEqual("+44 7700 900001", user.Mobile);
        }

        [Test]
        public void BrowsesTheFoldersOfTheStoresAndTheAddressBook()
        {
            IFolder mailbox = ConnectToTheMailbox();
            // The mailbox's folders come in the order the store holds them, and a calendar folder
            // gets the generic folder type.
            CollectionAssert.AreEqual(new[] { "Inbox", "Calendar", "Contacts" }, Enumerable.Range(0, mailbox.Folders.Count).Select(i => mailbox.Folders[i].Name));
            Assert.AreEqual(FolderType.others_folder, mailbox.Folders["Calendar"].FolderType);
            // The address book loads by itself, before what is asked later.
            IFolder book = WaitForPage(@"\\Address Book", 0);
            Assert.AreEqual(FolderType.ADDRESSBOOK, book.FolderType);
            // Bob Jones appears in the address book, while his free/busy data is a separate
            // message.
            CollectionAssert.AreEqual(new[] { "All Staff ", "Alice Smith", "Bob Jones", "Carol O'Neil" }, Names(book.Items));

            IFolder contacts = mailbox.Folders["Contacts"];
            Assert.AreEqual(FolderType.contacts_folder, contacts.FolderType);
            contacts.PopulateFirstSubLevel();
            WaitForPage(Contacts, 0);
            Assert.AreEqual(Suppliers, contacts.Folders["Suppliers"].FolderFullPath);
            // Child folders point back to the very same parent object.
            Assert.AreSame(contacts, contacts.Folders[0].ParentFolder);
        }

        [Test]
        public void PagesThroughTheContactsOfAFolder()
        {
            IFolder contacts = ConnectAndOpen(Contacts);
            // These counts cover the whole folder across its pages, not only the page shown.
            Assert.AreEqual(13, contacts.Items.TotalItemCount);
            Assert.AreEqual(2, contacts.Items.TotalPageCount);
            // By first name; the two without one show their display name.
            CollectionAssert.AreEqual(new[] { "Reception ", "Sales Team ", "Ann Young", "Ben Xu", "Cara Wood" }, Names(contacts.Items));
            IOOMContactData ann = (IOOMContactData)contacts.Items[2].ItemData;
            Assert.AreEqual("+44 20 7946 0100", ann.BusinessTelephoneNumber);
            Assert.AreEqual("ann.young@acme.example", ann.Email);
            Assert.AreEqual("Acme", ann.Organization);

            // Setting CurrentPage loads that page asynchronously, so the next line waits for the
            // report.
            contacts.Items.CurrentPage = 2;
            WaitForPage(Contacts, 2);
            CollectionAssert.AreEqual(new[] { "Ivy Reed", "Jon Quinn", "Kim O'Hara" }, Names(contacts.Items));
        }

        [Test]
        public void AFilterKeepsTheContactsWhoseFieldsHoldTheArguments()
        {
            IFolder contacts = ConnectAndOpen(Contacts);
            IFolderFilter filter = _Manager.CreateNewSimpleFilter();
            IFilterItem last = filter.CreateFilterItem(FilterItemType.lastName);
            // Matching ignores case: "SM" keeps both Smith and Smythe.
            last.SearchArgument = "SM";
            filter.Add(last);
            contacts.SimpleFilter = filter;
            WaitForPage(Contacts, 0);
            // Hal Smythe is kept by the last-name item alone, but once the company and e-mail
            // items are added, only Gina Smith remains.
            CollectionAssert.AreEqual(new[] { "Gina Smith", "Hal Smythe" }, Names(contacts.Items));

            IFilterItem company = filter.CreateFilterItem(FilterItemType.companyName);
            company.SearchArgument = "acme";
            filter.Add(company);
            // The e-mail address is the one the page shows.
            filter.Add(filter.CreateFilterItem(FilterItemType.email));
            // The third item's argument is set after it was added, and the filter picks it up when
            // it is reapplied.
            filter[2].SearchArgument = "SMITH@acme.";
            contacts.SimpleFilter = filter;
            WaitForPage(Contacts, 0);
            CollectionAssert.AreEqual(new[] { "Gina Smith" }, Names(contacts.Items));
        }

        [Test]
        public void SortsByAField()
        {
            IFolder contacts = ConnectAndOpen(Contacts);
            // With true the order is descending by last name, from Young down.
            contacts.Items.Sort.SetSort(FilterItemType.lastName, true);
            WaitForPage(Contacts, 0);
            CollectionAssert.AreEqual(new[] { "Ann Young", "Ben Xu", "Cara Wood", "Dan Vance", "Eve Underwood" }, Names(contacts.Items));
        }

        [Test]
        public void FindsTheCallerByPhoneNumberInTheGivenFolders()
        {
            ConnectToTheMailbox();
            string[] locations = { Contacts, Suppliers };
            // The number is found in Suppliers as Lee Park. The next number differs only in its
            // last digit and finds nobody, so the result is null.
            Assert.AreEqual("Park", ((IContactData)_Manager.GetContactDataByPhoneNumber("0161 496 0200", locations)).LastName);
            Assert.IsNull(_Manager.GetContactDataByPhoneNumber("0161 496 0201", locations));
        }

        [Test]
        public void FindsContactsByKeyword()
        {
            ConnectToTheMailbox();
            // "ace" is Finn's nickname.
            CollectionAssert.AreEqual(new[] { "Finn Taylor" }, Names(_Manager.GetContactsByKeyword("ace", new[] { Contacts })));
            // A keyword holding an apostrophe is matched too, and case is ignored.
            CollectionAssert.AreEqual(new[] { "Kim O'Hara" }, Names(_Manager.GetContactsByKeyword("o'hara", new[] { Contacts })));
        }

        [Test]
        public void MinesCalendarsWithRecurrencesExceptionsAndFreeBusy()
        {
            ConnectToTheMailbox();
            // Four addresses are mined, but the result holds calendars only for those with
            // something now.
            ICalendarCollection calendars = Mine("alice@acme.example", "bob@acme.example", "carol@acme.example", "nobody@acme.example");
            // Carol's calendar holds nothing now and nobody is unknown: both are left out.
            Assert.AreEqual(2, calendars.GetCalendarCount());

            ICalendar alice = calendars.GetCalendar("alice@acme.example");
            ICalendarEntry[] entries = Enumerable.Range(0, alice.GetEntryCount()).Select(alice.GetEntry).ToArray();
            // Cancelled is missing because today's occurrence was deleted. Lunch is present even
            // though its series lies in the other half of the day, because its moved occurrence
            // covers now.
            CollectionAssert.AreEquivalent(new[] { "Review", "Standup", "Lunch" }, entries.Select(e => e.GetTopic()));
            // Standup was stored with busy value 1, which comes back as Tentative.
            Assert.AreEqual(FreeBusyType.Tentative, entries.Single(e => e.GetTopic() == "Standup").GetFreeBusyType());
            ICalendarEntry lunch = entries.Single(e => e.GetTopic() == "Lunch");
            Assert.That(lunch.GetStartTime(), Is.LessThanOrEqualTo(DateTime.Now));
            Assert.That(lunch.GetEndTime(), Is.GreaterThan(DateTime.Now));

            ICalendarEntry bob = calendars.GetCalendar("bob@acme.example").GetEntry(0);
            Assert.AreEqual(FreeBusyType.Busy, bob.GetFreeBusyType());
            // 90 minutes is the first two free/busy blocks joined, from now-60m to now+30m.
            Assert.That(bob.GetEndTime() - bob.GetStartTime(), Is.EqualTo(TimeSpan.FromMinutes(90)));
        }

        [Test]
        public void OpensACalendarEntryInOutlook()
        {
            ConnectToTheMailbox();
            ICalendarCollection calendars = Mine("alice@acme.example", "bob@acme.example");
            ICalendar alice = calendars.GetCalendar("alice@acme.example");
            ICalendarEntry review = Enumerable.Range(0, alice.GetEntryCount()).Select(alice.GetEntry).Single(e => e.GetTopic() == "Review");
            // Showing the entry puts the appointment into the application's Shown list, which
            // Shown polls.
            Assert.IsTrue(_Manager.TryShowCalendarEntry(review));
            Assert.AreEqual("Review", ((AppointmentItem)Shown()).Subject);
            // Free/busy times have no item behind them.
            Assert.IsFalse(_Manager.TryShowCalendarEntry(calendars.GetCalendar("bob@acme.example").GetEntry(0)));
        }

        [Test]
        public void SendsAnEmail()
        {
            ConnectToTheMailbox();
            Assert.IsTrue(_Manager.SendEmail("Bob Jones", "Call back", "Anna called."));
            // Sending puts the mail into the application's Outbox; Single also checks that nothing
            // else was sent.
            MailItem sent = Application().Outbox.Single();
            Assert.AreEqual(new[] { "Bob Jones", "Call back", "Anna called." }, new[] { sent.To, sent.Subject, sent.Body });
            Assert.AreEqual(OlBodyFormat.olFormatPlain, sent.BodyFormat);
        }

        [Test]
        public void EditingAContactRefreshesThePageWhenItIsClosed()
        {
            IFolder contacts = ConnectAndOpen(Contacts);
            // Item 2 on the first page is Ann Young; Edit displays her contact item in the
            // application.
            contacts.Items[2].Edit();
            OutlookItem shown = Shown();
            ((ContactItem)shown).LastName = "Young-Reed";
            // Closing with olSave raises the item's Close event, which makes the page reload; the
            // wait below is for that reload.
            shown.Close(OlInspectorClose.olSave);
            WaitForPage(Contacts, 0);
            Assert.AreEqual("Ann Young-Reed", Names(contacts.Items)[2]);
        }

        [Test]
        public void AddsAContact()
        {
            IFolder contacts = ConnectAndOpen(Suppliers);
            // A new contact is shown empty and reaches the folder only when it is closed with
            // olSave.
            contacts.Items.AddNewContactItem();
            ContactItem added = (ContactItem)Shown();
            added.FirstName = "Nia";
            added.LastName = "Ode";
            ((OutlookItem)added).Close(OlInspectorClose.olSave);
            WaitForPage(Suppliers, 0);
            // The new contact lands in Suppliers, and the page, sorted by first name, puts it
            // last.
            CollectionAssert.AreEqual(new[] { "Lee Park", "Mo Nash", "Nia Ode" }, Names(contacts.Items));
        }

        [Test]
        public void DeletesAContact()
        {
            IFolder contacts = ConnectAndOpen(Suppliers);
            // Removes Lee Park, the first contact on the page.
            contacts.Items.Remove(contacts.Items[0]);
            WaitForPage(Suppliers, 0);
            CollectionAssert.AreEqual(new[] { "Mo Nash" }, Names(contacts.Items));
        }

        [Test]
        public void ContactPagesLoadAfterMiningStops()
        {
            IFolder contacts = ConnectAndOpen(Contacts);
            Mine("alice@acme.example");
            // The page request comes after mining has stopped and must still be answered.
            contacts.Items.CurrentPage = 1;
            WaitForPage(Contacts, 1);
            Assert.AreEqual(5, contacts.Items.PageItemCount);
        }

        [Test]
        public void WithoutAPublicStoreSomeoneWithoutACalendarIsLeftOut()
        {
            // Only the copy without the Public Folders store is loaded for this connection, and
            // mining Bob then yields no calendar at all.
            Environment.SetEnvironmentVariable("ZENTATOR_MAPI_DATA", _NoPublicStoreFile);
            ConnectToTheMailbox();
            Assert.AreEqual(0, Mine("bob@acme.example").GetCalendarCount());
        }

        static bool Occurs(string pattern, byte[] blob, DateTime first_start, DateTime first_end, DateTime last_day, DateTime at)
        {
            // Finds the pattern class by name, for example MAPIWeeklyRecurrencePattern for
            // "Weekly". It builds the pattern through the class's static CreateFromRecurrenceData,
            // starting on the first start's date and ending on last_day, then asks OccursAt.
            Type type = typeof(OutlookDispatcher).Assembly.GetType("ZentaTor.MessagingSystemCollaboration.OutlookObjects.MAPIRecurrencePatterns.MAPI" + pattern + "RecurrencePattern");
            object created = type.GetMethod("CreateFromRecurrenceData").Invoke(null, new object[] { null, new MapiBinary(0, blob), first_start, first_end, first_start.Date, last_day });
            return (bool)type.GetMethod("OccursAt").Invoke(created, new object[] { at });
        }

        [Test]
        public void ADailyPatternOccursEveryNthDayInItsHours()
        {
            // The daily period is in minutes, so 2 * 1440 means every second day.
            byte[] every_second_day = Recurrence(0x200A, 0, 2 * 1440, new int[0], None, None);
            Func<DateTime, bool> occurs = at => Occurs("Daily", every_second_day, new DateTime(2025, 1, 6, 9, 0, 0), new DateTime(2025, 1, 6, 10, 0, 0), new DateTime(2025, 1, 31), at);
            Assert.IsTrue(occurs(new DateTime(2025, 1, 8, 9, 30, 0)));
            Assert.IsFalse(occurs(new DateTime(2025, 1, 7, 9, 30, 0)));
            Assert.IsFalse(occurs(new DateTime(2025, 1, 8, 10, 30, 0)));
            // 1 February is 26 days after 6 January, an on-day, so only last_day (31 January)
            // rules it out.
            Assert.IsFalse(occurs(new DateTime(2025, 2, 1, 9, 30, 0)));
        }

        [Test]
        public void AWeeklyPatternOccursOnItsDaysOfEveryNthWeek()
        {
            // The mask uses DayOfWeek bits as at Standup: 0x0A is bit 1 (Monday) plus bit 3
            // (Wednesday). The period is 2 weeks.
            byte[] mondays_and_wednesdays_fortnightly = Recurrence(0x200B, 0, 2, new[] { 0x0A }, None, None);
            Func<DateTime, bool> occurs = day => Occurs("Weekly", mondays_and_wednesdays_fortnightly, new DateTime(2025, 1, 6, 9, 0, 0), new DateTime(2025, 1, 6, 10, 0, 0), new DateTime(2025, 3, 31), day.AddHours(9.5));
            Assert.IsTrue(occurs(new DateTime(2025, 1, 8)));
            Assert.IsFalse(occurs(new DateTime(2025, 1, 13)));
            Assert.IsTrue(occurs(new DateTime(2025, 1, 20)));
            // 8 January falls in the first week and 20 January in the third, so both are in. 13
            // January falls in the second week, and 21 January is a Tuesday.
            Assert.IsFalse(occurs(new DateTime(2025, 1, 21)));
            // A series that starts on a Wednesday counts calendar weeks: the Monday of its third week is in.
            Assert.IsTrue(Occurs("Weekly", mondays_and_wednesdays_fortnightly, new DateTime(2025, 1, 8, 9, 0, 0), new DateTime(2025, 1, 8, 10, 0, 0), new DateTime(2025, 3, 31), new DateTime(2025, 1, 20, 9, 30, 0)));
        }

        [Test]
        public void AMonthlyPatternOccursOnItsDayOrTheNthWeekdayOfEveryNthMonth()
        {
            DateTime last_day = new DateTime(2025, 12, 31);
            byte[] on_the_31st = Recurrence(0x200C, 0, 1, new[] { 31 }, None, None);
            // A day past the month's end falls on its last day.
            Assert.IsTrue(Occurs("Monthly", on_the_31st, new DateTime(2025, 1, 31, 9, 0, 0), new DateTime(2025, 1, 31, 10, 0, 0), last_day, new DateTime(2025, 4, 30, 9, 30, 0)));
            Assert.IsFalse(Occurs("Monthly", on_the_31st, new DateTime(2025, 1, 31, 9, 0, 0), new DateTime(2025, 1, 31, 10, 0, 0), last_day, new DateTime(2025, 4, 29, 9, 30, 0)));
            // The two own values are a day mask and an ordinal: 0x04 is Tuesday and 2 is the
            // second one. The period is 2 months from January.
            byte[] second_tuesday_bimonthly = Recurrence(0x200C, 0, 2, new[] { 0x04, 2 }, None, None);
            Func<DateTime, bool> occurs = day => Occurs("Monthly", second_tuesday_bimonthly, new DateTime(2025, 1, 14, 9, 0, 0), new DateTime(2025, 1, 14, 10, 0, 0), last_day, day.AddHours(9.5));
            Assert.IsTrue(occurs(new DateTime(2025, 3, 11)));
            Assert.IsFalse(occurs(new DateTime(2025, 3, 4)));
            // 11 March is the second Tuesday of March; 4 March is the first. February is skipped
            // by the two-month period.
            Assert.IsFalse(occurs(new DateTime(2025, 2, 11)));
        }

        [Test]
        public void AYearlyPatternOccursOnItsDayOrTheNthWeekdayOfItsMonth()
        {
            // The month is a count of minutes from 1 January of a year that is not a leap year:
            // 59 days reach March, also from the leap year 2024.
            DateTime last_day = new DateTime(2030, 12, 31);
            // 31 January days plus 28 February days is 59 days, which reaches 1 March; the period
            // is 12 months.
            byte[] on_15_march = Recurrence(0x200D, 59 * 1440, 12, new[] { 15 }, None, None);
            Assert.IsTrue(Occurs("Yearly", on_15_march, new DateTime(2024, 3, 15, 9, 0, 0), new DateTime(2024, 3, 15, 10, 0, 0), last_day, new DateTime(2025, 3, 15, 9, 30, 0)));
            Assert.IsFalse(Occurs("Yearly", on_15_march, new DateTime(2024, 3, 15, 9, 0, 0), new DateTime(2024, 3, 15, 10, 0, 0), last_day, new DateTime(2025, 4, 15, 9, 30, 0)));
            // 0x20 is Friday, and ordinal 5 takes the last one. March 2025 has only four Fridays,
            // so this is the 28th, while the 21st is out.
            byte[] last_friday_of_march = Recurrence(0x200D, 59 * 1440, 12, new[] { 0x20, 5 }, None, None);
            Func<DateTime, bool> occurs = day => Occurs("Yearly", last_friday_of_march, new DateTime(2024, 3, 29, 9, 0, 0), new DateTime(2024, 3, 29, 10, 0, 0), last_day, day.AddHours(9.5));
            Assert.IsTrue(occurs(new DateTime(2025, 3, 28)));
            Assert.IsFalse(occurs(new DateTime(2025, 3, 21)));
            // The period is in months: 24 is every second year.
            byte[] on_15_march_biennially = Recurrence(0x200D, 59 * 1440, 24, new[] { 15 }, None, None);
            Assert.IsFalse(Occurs("Yearly", on_15_march_biennially, new DateTime(2024, 3, 15, 9, 0, 0), new DateTime(2024, 3, 15, 10, 0, 0), last_day, new DateTime(2025, 3, 15, 9, 30, 0)));
            Assert.IsTrue(Occurs("Yearly", on_15_march_biennially, new DateTime(2024, 3, 15, 9, 0, 0), new DateTime(2024, 3, 15, 10, 0, 0), last_day, new DateTime(2026, 3, 15, 9, 30, 0)));
        }

        [Test]
        public void SixteenBitFreeBusyDataJoinsAdjacentBlocks()
        {
            // January 2025 as (25 << 4) | 1, one block an element: 9:00-9:30, 9:30-10:30 and 12:00-12:30 UTC.
            int[] minutes = { 540, 570, 570, 630, 720, 750 };
            // Each block is one 4-byte element: a 16-bit start followed by a 16-bit end,
            // little-endian.
            byte[][] events = Enumerable.Range(0, 3).Select(i => BitConverter.GetBytes((short)minutes[2 * i]).Concat(BitConverter.GetBytes((short)minutes[2 * i + 1])).ToArray()).ToArray();
            OOMCalendar calendar = new OOMCalendar("bob@acme.example", null, null);
            // The private static method is picked by its exact parameter types. It gets a local
            // time inside the month, one month value per block and the blocks themselves, and it
            // fills calendar.
            typeof(OOMCalendarEntry).GetMethod("FromFreeBusyData", BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(DateTime), typeof(MapiInt16Array), typeof(MapiBinaryArray), typeof(OOMCalendar), typeof(OlBusyStatus) }, null)
                .Invoke(null, new object[] { new DateTime(2025, 1, 1, 9, 15, 0, DateTimeKind.Utc).ToLocalTime(), new MapiInt16Array(0, new short[] { 401, 401, 401 }),
                    new MapiBinaryArray(0, events), calendar, OlBusyStatus.olBusy });
            Assert.AreEqual(1, calendar.GetEntryCount());
            // The 9:00-9:30 and 9:30-10:30 blocks come back as a single 90-minute entry.
            Assert.AreEqual(TimeSpan.FromMinutes(90), calendar.GetEntry(0).GetEndTime() - calendar.GetEntry(0).GetStartTime());
            // Offsets past 32767 minutes (after about day 23) are still in the month: 25 January, 9:00-9:30 UTC.
            calendar = new OOMCalendar("bob@acme.example", null, null);
            typeof(OOMCalendarEntry).GetMethod("FromFreeBusyData", BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(DateTime), typeof(MapiInt16Array), typeof(MapiBinaryArray), typeof(OOMCalendar), typeof(OlBusyStatus) }, null)
                .Invoke(null, new object[] { new DateTime(2025, 1, 25, 9, 15, 0, DateTimeKind.Utc).ToLocalTime(), new MapiInt16Array(0, new short[] { 401 }),
                    new MapiBinaryArray(0, new[] { BitConverter.GetBytes((ushort)(24 * 1440 + 540)).Concat(BitConverter.GetBytes((ushort)(24 * 1440 + 570))).ToArray() }), calendar, OlBusyStatus.olBusy });
            // One entry results, so the large offset was read as a time within January.
            Assert.AreEqual(1, calendar.GetEntryCount());
        }

        /// <summary>
        /// The caller's number comes stripped of non-digits and a leading 0; from 7 characters on
        /// both sides, the stored number is stripped too and their common trailing digits must
        /// agree, shorter numbers must equal the stored text.
        /// </summary>
        [TestCase("2079460107", "+44 20 7946 0107", true)]
        [TestCase("107", "+44 20 7946 0107", false)]
        [TestCase("2079460107", "", false)]
        public void APhoneNumberMatchesByItsTrailingDigits(string caller, string stored, bool matches)
        {
            // The private instance method is called on a dispatcher whose constructor never ran,
            // so the check must not depend on any field set there.
            MethodInfo check = typeof(OutlookDispatcher).GetMethod("CheckNumber", BindingFlags.NonPublic | BindingFlags.Instance);
            object dispatcher = FormatterServices.GetUninitializedObject(typeof(OutlookDispatcher));
            // The regex removes a leading 0 and every non-digit. For the first case, the stored
            // number strips to 442079460107, and its last ten digits equal the caller's
            // 2079460107.
            Assert.AreEqual(matches, check.Invoke(dispatcher, new object[] { caller, stored, new Regex("(?:^0|[^\\d])") }));
        }
    }
}
