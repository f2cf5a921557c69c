using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ZentaTor.MessagingSystemCollaboration;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;

namespace ZentaTor.IPConsole
{
    /// <summary>
    /// The contacts side of the console: holds the ContentManager, prints its callbacks one line each
    /// and runs the contacts commands; folders are numbered as the last "folders" listed them, items as
    /// the page lists them. Arguments with spaces go in double quotes.
    /// </summary>
    internal class Contacts : ICalendarEvent
    {
        private const string Help =
            "connect lotus <server> <password> <user> [...] | connect outlook | disconnect | user | folders\n" +
            "page <folder#> [<page>] | filter <folder#> <field> <text> | filter <folder#> off | sort <folder#> <field> asc|desc\n" +
            "lookup <phone> <location> [...] | search <keyword> <location> [...] | mine <email,...> <poll s> <lookahead s> [<server>]\n" +
            "mine stop | entry <calendar email> <entry#> | mail <to> <subject> <body> | edit <folder#> <item#> | add <folder#>\n" +
            "delete <folder#> <item#>; fields: firstName lastName businessTelephoneNumber mobileTelephoneNumber companyName email";

        /// <summary>
        /// Folder numbers are 1-based positions in this list, filled depth-first by ListFolders. It
        /// is cleared on connect, disconnect and folders, so numbers from an older listing raise
        /// "no folder" and never reach a different folder.
        /// </summary>
        private readonly ContentManager _Manager = new ContentManager();
        private readonly List<IFolder> _Folders = new List<IFolder>();
        /// <summary>
        /// Set by the PageUpdated callback on the manager's thread and waited on by Load. AutoReset
        /// lets one update release exactly one wait.
        /// </summary>
        private readonly AutoResetEvent _Loaded = new AutoResetEvent(false);
        /// <summary>
        /// The folder Load is waiting for. Page updates of other folders do not release the wait.
        /// It is null outside Load.
        /// </summary>
        private IFolder _Loading;
        private ICalendarCollection _Calendars;

        public Contacts(string domino_data, string mapi_data, string items_per_page)
        {
            // A null setting leaves the environment variable as it already is.
            if (domino_data != null)
            {
                Environment.SetEnvironmentVariable("ZENTATOR_DOMINO_DATA", domino_data);
            }
            if (mapi_data != null)
            {
                Environment.SetEnvironmentVariable("ZENTATOR_MAPI_DATA", mapi_data);
            }
            if (items_per_page != null)
            {
                // A non-number throws FormatException, which Program reports as a usage error.
                _Manager.ItemsPerPage = int.Parse(items_per_page);
            }
            _Manager.FolderUpdated = new Report((folder, page) => Console.WriteLine("contacts: folder updated " + folder.FolderFullPath));
            _Manager.PageUpdated = new Report((folder, page) =>
            {
                Console.WriteLine("contacts: page updated " + folder.FolderFullPath + " page " + page);
                // _Loading is set before the change runs, so an update raised during the change
                // still counts.
                if (folder == _Loading)
                {
                    _Loaded.Set();
                }
            });
            _Manager.CalendarEvent = this;
        }

        /// <summary>
        /// Runs one command line; false when it is not a contacts command ("help" prints the contacts
        /// commands and is left to the caller too).
        /// </summary>
        public bool Run(string line)
        {
            // A quoted run becomes one word without its quotes. For example, mail a "hi there" x
            // gives mail, a, hi there, x. An unclosed quote stays part of its word.
            string[] w = Regex.Matches(line, "\"([^\"]*)\"|\\S+").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            IFolder folder;
            // An empty line maps to "" and falls to default, so Program handles it and does
            // nothing.
            switch (w.Length == 0 ? "" : w[0])
            {
                case "connect":
                    // Cleared before connecting, so folders of the previous source cannot be
                    // addressed.
                    _Folders.Clear();
                    // A missing w[1] throws IndexOutOfRangeException, which Program prints as a
                    // missing argument. All words after the source name go to Connect.
                    _Manager.Connect(w[1] == "lotus" ? ContentDataSource.enLotus : w[1] == "outlook" ? ContentDataSource.enOutlook
                        : throw new ArgumentException("lotus or outlook"), w.Skip(2).ToArray());
                    Console.WriteLine(_Manager.IsRunning() ? "connected" : "not connected");
                    break;
                case "disconnect":
                    _Folders.Clear();
                    _Manager.Disconnect();
                    Console.WriteLine("disconnected");
                    break;
                case "user":
                    Console.WriteLine("user " + Describe(_Manager.CurrentUser));
                    break;
                case "folders":
                    _Folders.Clear();
                    // A null RootFolders is taken as not connected.
                    ListFolders(_Manager.RootFolders ?? throw new InvalidOperationException("not connected"));
                    break;
                case "page":
                    folder = Folder(w[1]);
                    int page = w.Length > 2 ? int.Parse(w[2]) : 0;
                    // Page 0, or no page given, repopulates the folder instead of moving to a
                    // page.
                    if (page == 0)
                    {
                        Load(folder, folder.PopulateFirstSubLevel);
                    }
                    else
                    {
                        // When the page is already current, no change is made and Load lists
                        // without waiting. No page update would come, and the wait would run out
                        // after 10 s.
                        Load(folder, page == folder.Items.CurrentPage ? (Action)null : () => folder.Items.CurrentPage = page);
                    }
                    break;
                case "filter":
                    folder = Folder(w[1]);
                    IFolderFilter filter = _Manager.CreateNewSimpleFilter();
                    // "off" installs an empty filter. The words after the field are joined with
                    // single spaces, so filter 1 lastName van der searches "van der".
                    if (w[2] != "off")
                    {
                        IFilterItem item = filter.CreateFilterItem(Field(w[2]));
                        item.SearchArgument = string.Join(" ", w.Skip(3));
                        filter.Add(item);
                    }
                    Load(folder, () => folder.SimpleFilter = filter);
                    break;
                case "sort":
                    folder = Folder(w[1]);
                    FilterItemType field = Field(w[2]);
                    bool descending = w[3] == "desc" ? true : w[3] == "asc" ? false : throw new ArgumentException("asc or desc");
                    ISort sort = folder.Items.Sort;
                    // As with page, an unchanged sort makes no change and so waits for nothing.
                    Load(folder, sort.SortField == field && sort.Descending == descending ? (Action)null : () => sort.SetSort(field, descending));
                    break;
                case "lookup":
                    Console.WriteLine("caller " + Describe(_Manager.GetContactDataByPhoneNumber(w[1], w.Skip(2).ToArray())));
                    break;
                case "search":
                    IItemCollection found = _Manager.GetContactsByKeyword(w[1], w.Skip(2).ToArray());
                    Console.WriteLine("found " + (found == null ? "nothing" : found.PageItemCount + " contacts"));
                    ListItems(found);
                    break;
                case "mine":
                    if (w[1] == "stop")
                    {
                        _Manager.StopMining();
                        Console.WriteLine("mining stopped");
                    }
                    else
                    {
                        _Manager.MineCalendar(w[1].Split(','), int.Parse(w[2]), int.Parse(w[3]), w.Skip(4).ToArray());
                        Console.WriteLine("mining");
                    }
                    break;
                case "entry":
                    // Entry numbers are 1-based, as Updated prints them. A null calendar
                    // collection, calendar or entry all end in the same ArgumentException.
                    ICalendarEntry entry = _Calendars?.GetCalendar(w[1])?.GetEntry(int.Parse(w[2]) - 1)
                        ?? throw new ArgumentException("no entry " + w[2] + " mined for " + w[1]);
                    Console.WriteLine("entry " + Describe(entry) + "; shown " + _Manager.TryShowCalendarEntry(entry));
                    break;
                case "mail":
                    Console.WriteLine("mail sent " + _Manager.SendEmail(w[1], w[2], string.Join(" ", w.Skip(3))));
                    break;
                case "edit":
                    Folder(w[1]).Items[int.Parse(w[2]) - 1].Edit();
                    Console.WriteLine("edit asked");
                    break;
                case "add":
                    Folder(w[1]).Items.AddNewContactItem();
                    Console.WriteLine("add asked");
                    break;
                case "delete":
                    folder = Folder(w[1]);
                    // The item is taken from the current page before the change, using the 1-based
                    // number ListItems printed.
                    IItem doomed = folder.Items[int.Parse(w[2]) - 1];
                    Load(folder, () => folder.Items.Remove(doomed));
                    break;
                case "help":
                    Console.WriteLine(Help);
                    // Returning false lets Program print its own help after this one.
                    return false;
                default:
                    return false;
            }
            return true;
        }

        public void Updated(ICalendarCollection calendars)
        {
            // Kept for "entry". Each update replaces the previous one.
            _Calendars = calendars;
            Console.WriteLine("contacts: calendar updated " + string.Join("; ", Enumerable.Range(0, calendars.GetCalendarCount()).Select(i => calendars.GetCalendar(i))
                .Select(c => c.GetEmailAddress() + (c.GetEntryCount() == 0 ? " free" : string.Concat(Enumerable.Range(0, c.GetEntryCount()).Select(j => " [" + (j + 1) + "] " + Describe(c.GetEntry(j))))))));
        }

        private void ListFolders(IFolderCollection folders)
        {
            // Reads are bracketed by BeginRead/EndRead, and EndRead runs in finally even if
            // printing throws.
            folders.BeginRead();
            try
            {
                for (int i = 0; i < folders.Count; i++)
                {
                    _Folders.Add(folders[i]);
                    Console.WriteLine(_Folders.Count + " " + folders[i].FolderFullPath
                        + (folders[i].FolderType == FolderType.Contacts ? ", " + folders[i].Items.TotalItemCount + " contacts" : ""));
                    // A parent is numbered before its subfolders. A, A/B, C become 1, 2, 3.
                    ListFolders(folders[i].Folders);
                }
            }
            finally
            {
                folders.EndRead();
            }
        }

        /// <summary>
        /// Makes the change (if any), waits for the folder's next page update and lists the page.
        /// </summary>
        private void Load(IFolder folder, Action change)
        {
            if (change != null)
            {
                _Loading = folder;
                // Clears a Set left over from an earlier update, so only an update after this
                // point ends the wait.
                _Loaded.Reset();
                change();
                // After 10 s the page is listed as it stands, without failing the command.
                if (!_Loaded.WaitOne(10000))
                {
                    Console.WriteLine("no page update came in 10 s");
                }
                // With _Loading null, later updates of this folder no longer signal.
                _Loading = null;
            }
            Console.WriteLine(folder.FolderFullPath + " page " + folder.Items.CurrentPage + " of 0-" + folder.Items.TotalPageCount
                + ", " + folder.Items.TotalItemCount + " contacts");
            ListItems(folder.Items);
        }

        private static void ListItems(IItemCollection items)
        {
            // A keyword search may return null, which lists nothing.
            if (items != null)
            {
                items.BeginRead();
                try
                {
                    for (int i = 0; i < items.PageItemCount; i++)
                    {
                        // Items are numbered from 1 within the page. edit and delete take the same
                        // numbers.
                        Console.WriteLine((i + 1) + " " + Describe(items[i].ItemData));
                    }
                }
                finally
                {
                    items.EndRead();
                }
            }
        }

        private IFolder Folder(string number)
        {
            int i = int.Parse(number);
            if (i < 1 || i > _Folders.Count)
            {
                throw new ArgumentException("no folder " + number + "; type folders");
            }
            return _Folders[i - 1];
        }

        private static FilterItemType Field(string name)
        {
            FilterItemType field;
            // TryParse is case-insensitive and also accepts numbers such as "99". IsDefined
            // rejects numbers that match no field.
            return Enum.TryParse(name, true, out field) && Enum.IsDefined(typeof(FilterItemType), field) ? field
                : throw new ArgumentException("no field " + name);
        }

        private static string Describe(IItemData data)
        {
            // One formatter serves contacts, calendar entries and other item data. A contact is
            // checked first, and null prints "none".
            IContactData contact = data as IContactData;
            ICalendarEntry entry = data as ICalendarEntry;
            return contact != null ? contact.FirstName + " " + contact.LastName + ", " + contact.Organization + ", office "
                    + contact.BusinessTelephoneNumber + ", mobile " + contact.Mobile + ", " + contact.Email
                : entry != null ? entry.GetFreeBusyType() + " " + entry.GetStartTime() + " - " + entry.GetEndTime() + " " + entry.GetTopic()
                : data == null ? "none" : data.ToString();
        }

        /// <summary>
        /// One of the manager's folder or page callbacks.
        /// </summary>
        private class Report : IUpdatedEvent
        {
            private readonly Action<IFolder, int> _Print;

            public Report(Action<IFolder, int> print)
            {
                _Print = print;
            }

            public void Updated(IFolder folder, int page)
            {
                _Print(folder, page);
            }
        }
    }
}
