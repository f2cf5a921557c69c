// Plain stand-in for the Outlook object model (a host program; not served), written from the
// callers in ZentaTor.MessagingSystemCollaboration.OutlookObjects (OutlookDispatcher,
// AdvancedSearchCallback): the application, a view over the MAPI33 stand-in's current world
// (the one the last MAPI.LogonEx loaded from ZENTATOR_MAPI_DATA), so that GetItemFromID,
// GetFolderFromID and MAPIOBJECT reach the same objects by hex entry id.
//
// What the application Displays stays in Shown until the user closes it (OutlookItem.Close,
// which raises the item's Close event), and sent mail goes to its Outbox.
// It has one explorer (its main window) and an inspector per shown item; a search completes at
// once, so AdvancedSearchStopped is never raised (nothing stops one). The process that
// StartUpOutlook looks for (one named OUTLOOK) is started by outlook.sh beside this file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MAPI33;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ApplicationEvents_10_AdvancedSearchCompleteEventHandler(Search SearchObject);
    public delegate void ApplicationEvents_10_AdvancedSearchStoppedEventHandler(Search SearchObject);

    public class ApplicationClass
    {
        public event ApplicationEvents_10_AdvancedSearchCompleteEventHandler AdvancedSearchComplete;
        public event ApplicationEvents_10_AdvancedSearchStoppedEventHandler AdvancedSearchStopped;

        /// <summary>Items displayed and not yet closed, oldest first (lock it to read).</summary>
        public readonly List<OutlookItem> Shown = new List<OutlookItem>();

        /// <summary>Mail sent, oldest first (lock it to read).</summary>
        public readonly List<MailItem> Outbox = new List<MailItem>();

        private readonly Session _Session;

        public ApplicationClass()
        {
            _Session = new Session(this);
        }

        public NameSpace Session => _Session;
        public Explorers Explorers => new Windows(1);

        public Inspectors Inspectors
        {
            get { lock (Shown) return new Windows(Shown.Count); }
        }

        /// <summary>Only "MAPI" exists.</summary>
        public NameSpace GetNamespace(string type) => _Session;

        public object CreateItem(OlItemType item_type)
        {
            if (item_type != OlItemType.olMailItem)
                throw new COMException("CreateItem: not a mail item", unchecked((int)0x80004001));
            return new Mail(this, null);
        }

        /// <summary>
        /// scope is "'\\Store\Folder'"; filter is a DASL condition such as
        /// "urn:schemas:contacts:sn LIKE '%ann%' OR ...", the terms joined by OR, a quote inside a
        /// pattern doubled ('%o''hara%'); another quote makes the filter unreadable. Finds the items of
        /// the folder (and its subfolders if asked) where a term's text holds the pattern, any
        /// case, and raises AdvancedSearchComplete before returning.
        /// </summary>
        public Search AdvancedSearch(string scope, string filter, bool search_subfolders, string tag)
        {
            var terms = new List<KeyValuePair<Tags, string>>();
            foreach (string term in Regex.Split(filter, @"\s+OR\s+", RegexOptions.IgnoreCase))
            {
                Match like = Regex.Match(term, @"^\s*""?([^\s""]+)""?\s+LIKE\s+'%((?:[^']|'')*)%'\s*$", RegexOptions.IgnoreCase);
                if (!like.Success)
                    throw new COMException("AdvancedSearch: cannot read the filter " + term, unchecked((int)0x80020009));
                terms.Add(new KeyValuePair<Tags, string>(Field(like.Groups[1].Value), like.Groups[2].Value.Replace("''", "'")));
            }
            List<OutlookItem> found;
            lock (World.Sync)
            {
                Node folder = _Session.FolderByPath(scope.Trim().Trim('\''));
                found = (search_subfolders ? folder.Tree() : new[] { folder }).SelectMany(f => f.Contents)
                    .Where(m => terms.Any(t => (m.Text(t.Key) ?? "").IndexOf(t.Value, StringComparison.OrdinalIgnoreCase) >= 0))
                    .Select(m => OutlookItem.Of(this, m)).ToList();
            }
            Search search = new SearchResult { Tag = tag, Results = new Found(found) };
            AdvancedSearchComplete?.Invoke(search);
            return search;
        }

        /// <summary>The property a DASL field of the contacts schema names.</summary>
        private static Tags Field(string urn)
        {
            switch (urn.ToLowerInvariant())
            {
                case "urn:schemas:contacts:givenname": return Tags.PR_GIVEN_NAME;
                case "urn:schemas:contacts:sn": return Tags.PR_SURNAME;
                case "urn:schemas:contacts:nickname": return Tags.PR_NICKNAME;
                case "urn:schemas:contacts:o": return Tags.PR_COMPANY_NAME;
                default: throw new COMException("AdvancedSearch: unknown field " + urn, unchecked((int)0x80020009));
            }
        }

        private class SearchResult : Search
        {
            public string Tag { get; set; }
            public Results Results { get; set; }
        }

        private class Found : Results
        {
            private readonly List<OutlookItem> _Items;

            public Found(List<OutlookItem> items) { _Items = items; }
            public int Count => _Items.Count;
            public object this[object index] => _Items[Convert.ToInt32(index) - 1];
        }

        private class Windows : Explorers, Inspectors
        {
            public Windows(int count) { Count = count; }
            public int Count { get; }
        }
    }
}
