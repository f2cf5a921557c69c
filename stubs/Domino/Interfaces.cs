// Plain stand-in for Lotus Notes/Domino (a host program; not served) holding its data in memory,
// written from the callers in ZentaTor.MessagingSystemCollaboration.LotusObjects. The callers cast between the
// NotesX and IX names, so both are interfaces and each NotesX extends its IX; the in-memory classes
// in Database.cs implement them. Members sit on the name the callers reach them through.
namespace Domino
{
    public interface NotesName
    {
        string Canonical { get; }
    }

    public interface NotesDbDirectory
    {
        NotesDatabase OpenDatabase(string file_name, bool failover);
    }

    public interface IDatabase
    {
        string Title { get; }
    }

    public interface NotesDatabase : IDatabase
    {
        void Open();
        NotesDocumentCollection Search(string formula, object cutoff, int max_docs);
        NotesView CreateView(string name, string selection_formula, object template_view, bool prohibit_design_refresh);
        NotesView GetView(string name);
        object Forms { get; }
    }

    public interface NotesDocumentCollection
    {
        int Count { get; }
        NotesDocument GetFirstDocument();
        NotesDocument GetNextDocument(NotesDocument doc);
    }

    public interface IDocument
    {
        NotesItem GetFirstItem(string name);
    }

    public interface NotesDocument : IDocument
    {
        bool HasItem(string name);
        NotesDatabase ParentDatabase { get; }
        bool Remove(bool force);
    }

    public interface IItem2
    {
        string Text { get; }
    }

    public interface NotesItem : IItem2
    {
    }

    public interface IView
    {
        NotesViewEntryCollection AllEntries { get; }
        NotesDocument GetNthDocument(int n);
    }

    public interface NotesView : IView
    {
        string Name { get; }
        void Remove();
        bool AutoUpdate { get; set; }
        NotesViewColumn CreateColumn(int position, string title, string formula);

        /// <summary>
        /// An object[] of NotesViewColumn in position order.
        /// </summary>
        object Columns { get; }
    }

    public interface NotesViewColumn
    {
        bool IsSorted { get; set; }
        bool IsSortDescending { get; set; }
    }

    public interface IViewEntryCollection
    {
        int Count { get; }

        /// <summary>
        /// n is 1-based; null past the end.
        /// </summary>
        NotesViewEntry GetNthEntry(int n);
        NotesViewEntry GetNextEntry(NotesViewEntry entry);
        NotesViewEntry GetPrevEntry(NotesViewEntry entry);
    }

    public interface NotesViewEntryCollection : IViewEntryCollection
    {
    }

    public interface IViewEntry
    {
        NotesDocument Document { get; }
    }

    public interface NotesViewEntry : IViewEntry
    {
    }
}
