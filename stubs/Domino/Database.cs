// Plain stand-in for Lotus Notes/Domino (a host program; not served) holding its data in memory,
// written from the callers in ZentaTor.MessagingSystemCollaboration.LotusObjects: databases of documents (item
// name to text), searched with a Notes formula (Formula.cs), and views that select documents by
// their formula and sort them by their one sorted column.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Domino
{
    internal class Database : NotesDatabase
    {
        internal readonly string Server;
        internal readonly string FileName;
        internal readonly bool IsAddressBook;
        internal readonly List<Document> Documents = new List<Document>();
        private readonly List<View> _Views = new List<View>();

        /// <summary>
        /// A Database element: File, Title and AddressBook="true" attributes; one Document child
        /// per document, whose attributes are its items.
        /// </summary>
        public Database(string server, XElement element)
        {
            Server = server;
            FileName = (string)element.Attribute("File");
            Title = (string)element.Attribute("Title") ?? FileName;
            IsAddressBook = (bool?)element.Attribute("AddressBook") ?? false;
            foreach (XElement doc in element.Elements("Document"))
                Documents.Add(new Document(this, doc.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value, StringComparer.OrdinalIgnoreCase)));
        }

        public string Title { get; private set; }
        /// <summary>
        /// Forms always gives an empty array in this stub, whereas Notes gives the database's
        /// forms.
        /// </summary>
        public object Forms { get { return new object[0]; } }
        /// <summary>
        /// Open does nothing here; in Notes it opens the database before use.
        /// </summary>
        public void Open() { }

        /// <summary>
        /// The documents the formula selects, in database order; max_docs 0 means all.
        /// </summary>
        internal List<Document> Select(string formula, int max_docs)
        {
            Func<Document, bool> selects = Formula.Parse(formula);
            lock (Documents)
                return Documents.Where(selects).Take(max_docs > 0 ? max_docs : int.MaxValue).ToList();
        }

        /// <summary>
        /// The cutoff argument is ignored here, whereas Notes uses it to search only documents
        /// modified after that date.
        /// </summary>
        public NotesDocumentCollection Search(string formula, object cutoff, int max_docs)
        {
            return new DocumentCollection(Select(formula, max_docs));
        }

        /// <summary>
        /// template_view and prohibit_design_refresh are ignored in this stub, whereas Notes copies
        /// the new view's design from the template view.
        /// </summary>
        public NotesView CreateView(string name, string selection_formula, object template_view, bool prohibit_design_refresh)
        {
            View view = new View(this, name, selection_formula);
            lock (_Views) _Views.Add(view);
            return view;
        }

        public NotesView GetView(string name)
        {
            lock (_Views) return _Views.FirstOrDefault(v => v.Name == name);
        }

        internal void RemoveView(View view)
        {
            lock (_Views) _Views.Remove(view);
        }
    }

    internal class Document : NotesDocument
    {
        private readonly Database _Database;
        internal readonly Dictionary<string, string> Items;

        public Document(Database database, Dictionary<string, string> items) { _Database = database; Items = items; }

        /// <summary>
        /// A missing item reads as empty text, as in a Notes formula.
        /// </summary>
        internal string Text(string name)
        {
            string text;
            return Items.TryGetValue(name, out text) ? text : "";
        }

        public NotesItem GetFirstItem(string name) { return HasItem(name) ? new Item(Items[name]) : null; }
        public bool HasItem(string name) { return Items.ContainsKey(name); }
        public NotesDatabase ParentDatabase { get { return _Database; } }

        public bool Remove(bool force)
        {
            lock (_Database.Documents) return _Database.Documents.Remove(this);
        }
    }

    internal class Item : NotesItem
    {
        public Item(string text) { Text = text; }
        public string Text { get; private set; }
    }

    internal class DocumentCollection : NotesDocumentCollection
    {
        private readonly List<Document> _Documents;

        public DocumentCollection(List<Document> documents) { _Documents = documents; }

        public int Count { get { return _Documents.Count; } }
        public NotesDocument GetFirstDocument() { return _Documents.FirstOrDefault(); }

        public NotesDocument GetNextDocument(NotesDocument doc)
        {
            int next = _Documents.IndexOf((Document)doc) + 1;
            return next > 0 && next < _Documents.Count ? _Documents[next] : null;
        }
    }

    internal class View : NotesView
    {
        private readonly Database _Database;
        private readonly string _Selection;
        private readonly List<Column> _Columns = new List<Column>();

        public View(Database database, string name, string selection) { _Database = database; Name = name; _Selection = selection; }

        public string Name { get; private set; }
        public bool AutoUpdate { get; set; }
        public object Columns { get { return _Columns.ToArray<object>(); } }
        public void Remove() { _Database.RemoveView(this); }

        /// <summary>
        /// The title is dropped in this stub, whereas a Notes column keeps it as its heading.
        /// </summary>
        public NotesViewColumn CreateColumn(int position, string title, string formula)
        {
            Column column = new Column(formula);
            _Columns.Insert(Math.Max(0, Math.Min(position - 1, _Columns.Count)), column);
            return column;
        }

        /// <summary>
        /// The selected documents as they stand now, sorted (case-insensitively, stable) by the
        /// sorted column, if any.
        /// </summary>
        private List<Document> _Documents()
        {
            List<Document> docs = _Database.Select(_Selection, 0);
            Column sorted = _Columns.FirstOrDefault(c => c.IsSorted);
            if (sorted == null)
                return docs;
            return (sorted.IsSortDescending
                ? docs.OrderByDescending(sorted.Value, StringComparer.OrdinalIgnoreCase)
                : docs.OrderBy(sorted.Value, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        public NotesViewEntryCollection AllEntries { get { return new EntryCollection(_Documents()); } }

        public NotesDocument GetNthDocument(int n)
        {
            List<Document> docs = _Documents();
            return n >= 1 && n <= docs.Count ? docs[n - 1] : null;
        }
    }

    internal class Column : NotesViewColumn
    {
        private static readonly Regex _Names = new Regex(@"(?<![@\w'])[A-Za-z_]\w*");
        private readonly string[] _Fields;

        /// <summary>
        /// A column shows the first item its formula names that the document holds with text: a
        /// plain field name, or for the callers' e-mail formula MailAddress, else InternetAddress.
        /// </summary>
        public Column(string formula)
        {
            _Fields = _Names.Matches(formula).Cast<Match>().Select(m => m.Value).ToArray();
        }

        public bool IsSorted { get; set; }
        public bool IsSortDescending { get; set; }

        internal string Value(Document doc)
        {
            // The formula is never evaluated here as Notes would evaluate it; the value is the
            // first non-empty item among the names it contains.
            return _Fields.Select(doc.Text).FirstOrDefault(t => t != "") ?? "";
        }
    }

    internal class EntryCollection : NotesViewEntryCollection
    {
        private readonly List<Entry> _Entries;

        public EntryCollection(List<Document> docs) { _Entries = docs.Select((d, i) => new Entry(d, i)).ToList(); }

        public int Count { get { return _Entries.Count; } }
        public NotesViewEntry GetNthEntry(int n) { return _At(n - 1); }
        public NotesViewEntry GetNextEntry(NotesViewEntry entry) { return _At(((Entry)entry).Index + 1); }
        public NotesViewEntry GetPrevEntry(NotesViewEntry entry) { return _At(((Entry)entry).Index - 1); }

        private Entry _At(int index) { return index >= 0 && index < _Entries.Count ? _Entries[index] : null; }
    }

    internal class Entry : NotesViewEntry
    {
        internal readonly int Index;

        public Entry(NotesDocument document, int index) { Document = document; Index = index; }

        public NotesDocument Document { get; private set; }
    }
}
