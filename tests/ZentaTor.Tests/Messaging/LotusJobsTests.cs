using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NUnit.Framework;
using ZentaTor.MessagingSystemCollaboration;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.LotusObjects;

namespace ZentaTor.Tests.Messaging
{
    /// <summary>
    /// The Lotus jobs through ContentManager as a host drives it, on data loaded into the Domino
    /// stand-in: the shipped sample (DominoData.xml) or the file written here.
    /// </summary>
    [TestFixture, Timeout(60000)]
    public class LotusJobsTests : ContentManagerTests
    {
        const int WaitMs = 10000;
        const string Book = @"Srv1\Acme Directory";

        // 23 people: first names run A to W, last names mostly the other way.
        static readonly string[] People = { "Ann Young", "Ben Xu", "Cara Wood", "Dan Vance", "Eve Underwood",
            "Finn Taylor", "Gina Stone", "Hal Smith", "Ivy Smythe", "Jon Reed", "Kim Quinn", "Leo Price",
            "Mia O'Neil", "Ned Nash", "Ola Moss", "Pam Lee", "Quin King", "Rob Jones", "Sue Irwin", "Tom Hill",
            "Uma Grant", "Vic Fox", "Wes Evans" };

        string _Dir, _ConfigHome;

        /// <summary>
        /// The paging assertions expect 10 items a page: the 23 people fill pages of 10, 10 and 3.
        /// </summary>
        public LotusJobsTests() : base("ZENTATOR_DOMINO_DATA", 10)
        {
        }

        static XElement Person(string name, int i, params object[] more)
        {
            // Only the first two words count, and a name without a space throws
            // IndexOutOfRangeException.
            string first = name.Split(' ')[0], last = name.Split(' ')[1];
            // The index keeps office numbers distinct: index 0 ends in 0100, and index 9, Jon
            // Reed, ends in 0109, which the phone lookup test searches for. MailAddress and
            // MailDomain make the address shown inside a book; InternetAddress is the one
            // CurrentUser reports and mining is asked for. A null in more adds nothing, because
            // LINQ to XML ignores null content.
            return new XElement("Document", new XAttribute("Form", "Person"), new XAttribute("Type", "Person"),
                new XAttribute("FirstName", first), new XAttribute("LastName", last),
                new XAttribute("FullName", "CN=" + name + "/O=Acme"), new XAttribute("CompanyName", "Acme"),
                new XAttribute("OfficePhoneNumber", "+44 20 7946 0" + (100 + i)),
                new XAttribute("MailAddress", first.ToLower()), new XAttribute("MailDomain", "Acme"),
                new XAttribute("InternetAddress", first.ToLower() + "@acme.example"), more);
        }

        static XElement Appointment(string subject, DateTime day, TimeSpan start, TimeSpan end)
        {
            // Both dates are the same day, so an appointment never spans midnight. The times are
            // local, written in the "s" form with no zone.
            return new XElement("Document", new XAttribute("Form", "Appointment"), new XAttribute("Subject", subject),
                new XAttribute("StartDate", day.ToString("yyyy-MM-dd")), new XAttribute("EndDate", day.ToString("yyyy-MM-dd")),
                new XAttribute("StartTime", (day + start).ToString("s")), new XAttribute("EndTime", (day + end).ToString("s")));
        }

        [OneTimeSetUp]
        public void WriteTheDataFile()
        {
            // Hal is the user; his calendar holds an all-day appointment today and one at the other
            // half of the day; Rob's only appointment was yesterday.
            DateTime today = DateTime.Today;
            // Lunch lasts an hour and lies in the half of the day that does not hold now: 13:00
            // before noon, 01:00 after. Whatever the hour of the run, mining then finds only
            // Workshop.
            TimeSpan otherHalf = DateTime.Now.Hour < 12 ? TimeSpan.FromHours(13) : TimeSpan.FromHours(1);
            // Only Hal and Rob get a mail file. The Sales group sits in the same database but is
            // not a Person, so the book still counts 23 items.
            XElement names = new XElement("Database", new XAttribute("File", "names.nsf"),
                new XAttribute("Title", "Acme Directory"), new XAttribute("AddressBook", true),
                People.Select((p, i) => Person(p, i, p == "Hal Smith" ? new XAttribute("MailFile", @"mail\hsmith.nsf")
                    : p == "Rob Jones" ? new XAttribute("MailFile", @"mail\rjones.nsf") : null)),
                new XElement("Document", new XAttribute("Form", "Group"), new XAttribute("Type", "Group"), new XAttribute("ListName", "Sales")));
            // The one-person partners.nsf gives Srv1 its second address book. The local book's
            // only person, Grace Hall, has just a cell number, which the phone lookup finds. The
            // Id's user is who CurrentUser resolves to.
            XElement data = new XElement("Domino",
                new XElement("Id", new XAttribute("User", "CN=Hal Smith/O=Acme"), new XAttribute("Password", "secret")),
                new XElement("Server", new XAttribute("Name", "Srv1"), names,
                    new XElement("Database", new XAttribute("File", "partners.nsf"), new XAttribute("Title", "Acme Partners"),
                        new XAttribute("AddressBook", true), Person("Zoe Adams", 50)),
                    new XElement("Database", new XAttribute("File", @"mail\hsmith.nsf"),
                        Appointment("Workshop", today, TimeSpan.Zero, new TimeSpan(23, 59, 59)),
                        Appointment("Lunch", today, otherHalf, otherHalf + TimeSpan.FromHours(1))),
                    new XElement("Database", new XAttribute("File", @"mail\rjones.nsf"),
                        Appointment("Visit", today.AddDays(-1), TimeSpan.Zero, new TimeSpan(23, 59, 59)))),
                new XElement("Server", new XAttribute("Name", ""),
                    new XElement("Database", new XAttribute("File", "names.nsf"), new XAttribute("Title", "Personal Address Book"),
                        new XAttribute("AddressBook", true),
                        new XElement("Document", new XAttribute("Form", "Person"), new XAttribute("Type", "Person"),
                            new XAttribute("FirstName", "Grace"), new XAttribute("LastName", "Hall"),
                            new XAttribute("CellPhoneNumber", "+44 7700 900301")))));
            // A fresh directory per run keeps runs from sharing the data file or the tracker file.
            _Dir = Path.Combine(Path.GetTempPath(), "zentator-lotus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_Dir);
            _DataFile = Path.Combine(_Dir, "domino.xml");
            data.Save(_DataFile);
            // The temporary-view tracker file (Application.UserAppDataPath) goes there too.
            _ConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The previous value is kept so teardown can restore it; otherwise later fixtures in
            // the process would look in a deleted directory.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _Dir);
        }

        [OneTimeTearDown]
        public void DeleteTheData()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _ConfigHome);
            // Recursive, because the tracker file written during the tests lands here too.
            Directory.Delete(_Dir, true);
        }

        /// <summary>
        /// Connects to Srv1 and the local server, and waits until the book at path has its first page.
        /// </summary>
        IFolder ConnectAndOpen(string path)
        {
            // Two triples of server, password and user: Srv1 and the server with an empty name,
            // which the tests open as Local.
            _Manager.Connect(ContentDataSource.enLotus, "Srv1", "secret", "Hal Smith", "", "secret", "Hal Smith");
            // Items fill asynchronously, so the first page is waited for before anything reads it.
            return WaitForPage(path, 0);
        }

        static string[] LastNames(IFolder folder)
        {
            // Reads the current page only, not the whole book.
            return Enumerable.Range(0, folder.Items.PageItemCount).Select(i => ((IContactData)folder.Items[i].ItemData).LastName).ToArray();
        }

        [Test]
        public void ConnectsToSeveralServersOfTheSampleAndDisconnects()
        {
            // Only this test reads the shipped sample, which has Srv2, instead of the file written
            // in setup.
            Environment.SetEnvironmentVariable("ZENTATOR_DOMINO_DATA", Path.Combine(TestContext.CurrentContext.TestDirectory, "DominoData.xml"));
            _Manager.Connect(ContentDataSource.enLotus, "Srv1", "secret", "alice", "Srv2", "secret", "alice", "", "secret", "alice");
            Assert.IsTrue(_Manager.IsRunning());

            IFolderCollection roots = _Manager.RootFolders;
            // Roots arrive asynchronously, one notification per server; reading before all three
            // could see a partial collection.
            for (int i = 0; i < 3; i++)
                _Folders.WaitFor<Tuple<IFolder, int>>(r => r.Item1.ParentFolder == null);
            // EndRead sits in finally so that a failed assertion still releases the collection.
            roots.BeginRead();
            try
            {
                CollectionAssert.AreEquivalent(new[] { "Srv1", "Srv2", "Local" }, Enumerable.Range(0, roots.Count).Select(i => roots[i].Name));
                Assert.AreEqual(2, roots["Srv2"].Folders.Count);
            }
            finally
            {
                roots.EndRead();
            }

            _Manager.Disconnect();
            Assert.IsFalse(_Manager.IsRunning());
            // Disconnect empties the very collection fetched before it.
            Assert.AreEqual(0, roots.Count);
        }

        [Test]
        public void AWrongPasswordIsReportedAndTheNextConnectRuns()
        {
            // The failed connect leaves the manager stopped, and the next Connect on the same
            // manager must still succeed.
            LotusException reported = Assert.Throws<LotusException>(() => _Manager.Connect(ContentDataSource.enLotus, "Srv1", "wrong", "Hal Smith"));
            Assert.AreEqual("Domino inaccessible!", reported.Message);
            Assert.IsFalse(_Manager.IsRunning());

            _Manager.Connect(ContentDataSource.enLotus, "Srv1", "secret", "Hal Smith");
            Assert.IsTrue(_Manager.IsRunning());
        }

        [Test]
        public void TheCurrentUserIsThePersonOfTheNotesId()
        {
            _Manager.Connect(ContentDataSource.enLotus, "Srv1", "secret", "Hal Smith");
            IContactData user = (IContactData)_Manager.CurrentUser;
            Assert.AreEqual("Hal", user.FirstName);
            Assert.AreEqual("Smith", user.LastName);
            // Outside a folder the address is the Internet address.
            Assert.AreEqual("hal@acme.example", user.Email);
        }

        [Test]
        public void TheFoldersAreTheServersWithTheirAddressBooks()
        {
            IFolder book = ConnectAndOpen(Book);
            IFolder root = book.ParentFolder;
            Assert.AreSame(root, _Manager.RootFolders["Srv1"]);
            Assert.AreEqual(FolderType.ADDRESS_BOOK, root.FolderType);
            root.Folders.BeginRead();
            try
            {
                Assert.AreEqual(2, root.Folders.Count);
                // Folder names are looked up without regard to case.
                Assert.AreSame(book, root.Folders["acme directory"]);
                Assert.AreEqual(@"Srv1\Acme Partners", root.Folders[1].FolderFullPath);
                Assert.AreEqual(FolderType.Contacts, book.FolderType);
            }
            finally
            {
                root.Folders.EndRead();
            }
            // The local server is the second root.
            Assert.AreEqual("Local", _Manager.RootFolders[1].Name);
        }

        [Test]
        public void PagesThroughTheContactsOfABook()
        {
            IFolder book = ConnectAndOpen(Book);
            Assert.AreEqual(23, book.Items.TotalItemCount);
            // TotalPageCount is the index of the last page, not a count: 23 items at 10 a page
            // occupy pages 0, 1 and 2.
            Assert.AreEqual(2, book.Items.TotalPageCount);
            Assert.AreEqual(10, book.Items.PageItemCount);
            // Sorted by first name at first.
            IContactData first = (IContactData)book.Items[0].ItemData;
            Assert.AreEqual("Ann", first.FirstName);
            Assert.AreEqual("+44 20 7946 0100", first.BusinessTelephoneNumber);
            // Inside a book the address is MailAddress at MailDomain, not the Internet address
            // that CurrentUser reports.
            Assert.AreEqual("ann@Acme", first.Email);

            // Page 2 is the third page, holding items 20 to 22.
            book.Items.CurrentPage = 2;
            WaitForPage(Book, 2);
            Assert.AreEqual(3, book.Items.PageItemCount);
            // Still in first-name order: Uma, Vic and Wes, whose last names run backwards.
            Assert.AreEqual(new[] { "Grant", "Fox", "Evans" }, LastNames(book));
        }

        [Test]
        public void AFilterKeepsThePeopleWhoseFieldsBeginWithTheArguments()
        {
            IFolder book = ConnectAndOpen(Book);
            IFolderFilter filter = _Manager.CreateNewSimpleFilter();
            IFilterItem last = filter.CreateFilterItem(FilterItemType.lastName);
            // Case is ignored and only the start counts: Stone begins with S but not SM, so it
            // stays out.
            last.SearchArgument = "SM";
            filter.Add(last);
            book.SimpleFilter = filter;
            WaitForPage(Book, 0);
            Assert.AreEqual(new[] { "Smith", "Smythe" }, LastNames(book));

            // The apostrophe has to survive the quoting of the formula; see the formula test
            // below.
            last.SearchArgument = "o'n";
            book.SimpleFilter = filter;
            WaitForPage(Book, 0);
            Assert.AreEqual(new[] { "O'Neil" }, LastNames(book));
        }

        [Test]
        public void SortsByAFieldInBothDirections()
        {
            IFolder book = ConnectAndOpen(Book);
            book.Items.Sort.SetSort(FilterItemType.lastName, false);
            WaitForPage(Book, 0);
            // false sorts ascending, true descending.
            Assert.AreEqual(new[] { "Evans", "Fox", "Grant", "Hill", "Irwin", "Jones", "King", "Lee", "Moss", "Nash" }, LastNames(book));

            book.Items.Sort.SetSort(FilterItemType.lastName, true);
            WaitForPage(Book, 0);
            // In descending order Smythe comes before Smith.
            Assert.AreEqual(new[] { "Young", "Xu", "Wood", "Vance", "Underwood", "Taylor", "Stone", "Smythe", "Smith", "Reed" }, LastNames(book));
            book.Items.CurrentPage = 2;
            WaitForPage(Book, 2);
            // The last page of the descending order holds the three smallest last names, which are
            // the same three people as on the last page in first-name order.
            Assert.AreEqual(new[] { "Grant", "Fox", "Evans" }, LastNames(book));
        }

        [Test]
        public void FindsTheCallerByTheEndOfAPhoneNumber()
        {
            ConnectAndOpen(@"Local\Personal Address Book");
            // LOCAL in capitals still finds the Local book, because location paths match without
            // regard to case.
            string[] locations = { @"LOCAL\Personal Address Book", Book };
            // Only the end of each number is given: the tail of Grace's cell number, then Jon
            // Reed's office number. A number nobody has gives null.
            Assert.AreEqual("Hall", ((IContactData)_Manager.GetContactDataByPhoneNumber("7700 900301", locations)).LastName);
            Assert.AreEqual("Reed", ((IContactData)_Manager.GetContactDataByPhoneNumber("7946 0109", locations)).LastName);
            Assert.IsNull(_Manager.GetContactDataByPhoneNumber("0000 0000", locations));
        }

        [Test]
        public void MinesTheCalendarsOfColleagues()
        {
            ConnectAndOpen(Book);
            // Calendars are asked for by Internet address, and Srv1 is the server whose mail files
            // are read.
            _Manager.MineCalendar(new[] { "hal@acme.example", "rob@acme.example" }, 0, 0, "Srv1");
            // The first calendar notification is enough, and mining is stopped right after it.
            ICalendarCollection calendars = _Calendars.WaitFor<ICalendarCollection>(c => true);
            _Manager.StopMining();

            ICalendar hal = calendars.GetCalendar("hal@acme.example");
            Assert.AreEqual(1, hal.GetEntryCount());
            ICalendarEntry entry = hal.GetEntry(0);
            Assert.AreEqual("Workshop", entry.GetTopic());
            Assert.AreEqual(FreeBusyType.Busy, entry.GetFreeBusyType());
            // The all-day entry starts at midnight today.
            Assert.AreEqual(DateTime.Today, entry.GetStartTime());
            Assert.AreSame(hal, entry.Calendar);
            // Nothing now: free.
            Assert.AreEqual(0, calendars.GetCalendar("rob@acme.example").GetEntryCount());
        }

        [Test]
        public void DeletesAContact()
        {
            IFolder book = ConnectAndOpen(Book);
            IItem ann = book.Items[0];
            book.Items.Remove(ann);
            WaitForPage(Book, 0);
            Assert.AreEqual(22, book.Items.TotalItemCount);
            // Ann came first in first-name order, so Ben moves up once she is removed.
            Assert.AreEqual("Ben", ((IContactData)book.Items[0].ItemData).FirstName);
        }

        [Test]
        public void TheFilterFormulaSelectsPeopleAndEscapesTheArguments()
        {
            LOMSimpleFilter filter = new LOMSimpleFilter();
            // Even an empty filter selects only Person documents, which is why the Sales group is
            // never an item.
            Assert.AreEqual("SELECT @Contains( Type; 'Person' )", filter.ToString());
            IFilterItem company = filter.CreateFilterItem(FilterItemType.companyName);
            // As C# text this is A, a backslash, a double quote and B.
            company.SearchArgument = "A\\\"B";
            filter.Add(company);
            filter.Add(filter.CreateFilterItem(FilterItemType.email));
            filter[1].SearchArgument = "Mail";
            // The argument is lower-cased, and each item becomes an @Begins on its field, joined
            // by &. Inside the quotes the backslash is doubled and the double quote becomes an
            // escaped single quote. The e-mail item tests MailAddress.
            Assert.AreEqual("SELECT @Contains( Type; 'Person' ) & @Begins( @LowerCase(CompanyName); 'a\\\\\\'b' )"
                + " & @Begins( @LowerCase(MailAddress); 'mail' )", filter.ToString());
            filter.Remove(company);
            Assert.AreEqual(1, filter.Count);
        }

        /// <summary>
        /// TotalPageCount is the zero-based index of the last page: 250 items at 100 a page end on
        /// page 2, exactly 200 end on page 1, and no items still give 0.
        /// </summary>
        [TestCase(250, 100, 2)]
        [TestCase(200, 100, 1)]
        [TestCase(0, 100, 0)]
        public void TheLastPageIndexFollowsTheItemCountAndPageSize(int items, int per_page, int last_page)
        {
            // The null and empty arguments are enough for counting pages.
            LotusDispatcher dispatcher = new LotusDispatcher(null, null, new string[0], null);
            dispatcher.ItemsPerPage = per_page;
            ItemCollection collection = new ItemCollection(null, dispatcher, (f, p) => { }, null);
            collection.SetTotalItemCount(items);
            Assert.AreEqual(last_page, collection.TotalPageCount);
        }
    }
}
