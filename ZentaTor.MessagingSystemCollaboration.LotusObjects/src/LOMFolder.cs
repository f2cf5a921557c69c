/*
 * Presents Domino address books as a two-level folder tree. A root folder, built from a server
 * name and a list of databases, has one child folder per database and no items of its own. A child
 * folder pages contact documents out of a view that its LOMSort builds from the folder's filter.
 * Update(page_no) does different work on each level. On the root it rebuilds the child folders. On
 * a child it locks the sort, reads the wanted page of view entries into the item collection, and
 * then raises the folder, count and page events.
 */
using System;
using System.Collections.Generic;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using Domino;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses;

namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    public class LOMFolder : FolderBase, IFolder
    {
        private string _Name;
        private string _ServerName;
        private NotesDatabase _Database;
        private List<NotesDatabase> _AddressBooks;
        private PageUpdatedEventHandler _PageUpdatedEventHandler;
        
        public NotesDatabase Database { get { return _Database; } }
        /// <summary>
        /// The id is the backslash-joined chain of names. For example, server "Local" with a
        /// database titled "Names" gives "Local\Names".
        /// </summary>
        public override string FolderId { get { return FolderFullPath; } }
        public override string FolderFullPath
        {
            get
            {
                if (_ParentFolder != null)
                {
                    return _ParentFolder.FolderFullPath + "\\" + _Name;
                }
                else
                {
                    return _Name;
                }
            }
        }
        
        public override string Name 
        { 
            get 
            { 
                // The root constructor already turns an empty server name into "Local". This check
                // therefore only matters for a child whose database title is empty.
                return _Name==string.Empty?"Local":_Name; 
            } 
        }
        
        public override uint Access
        { 
            get 
            { 
                // Access is reported as 0 on both levels.
                return 0; 
            }
        }

        public string ServerName { get { return _ServerName; } }

        
        /// <summary>
        /// Root constructor. It has no parent and no filter, and its sort has no folder, because
        /// the root's items are never paged from a view.
        /// </summary>
        internal LOMFolder(string server_name, List<NotesDatabase> addr_books, LotusDispatcher dispatcher, FolderUpdatedEventHandler folder_updated_handler, PageUpdatedEventHandler page_updated_handler)
            :base(null, dispatcher, folder_updated_handler, page_updated_handler)
        {
            _Items = new ItemCollection(this, _Dispatcher, page_updated_handler, new LOMSort());
            // A null or empty server name becomes "Local", and that value is also used as the
            // folder's name.
            _ServerName = server_name == string.Empty || server_name == null ? "Local" : server_name;
            _Name = _ServerName;
            _AddressBooks = addr_books;
            _FolderType = FolderType.ADDRESS_BOOK;
            _PageUpdatedEventHandler = page_updated_handler;
        }
        
        /// <summary>
        /// Child constructor. The filter is set before the item collection is made, because the
        /// LOMSort created here reads the folder's SimpleFilter when it builds its view.
        /// </summary>
        internal LOMFolder(NotesDatabase db, LotusDispatcher dispatcher, LOMFolder parent_folder, FolderUpdatedEventHandler folder_updated_handler, PageUpdatedEventHandler page_updated_handler)
            : base(parent_folder, dispatcher, folder_updated_handler, page_updated_handler)
        {
            base.SimpleFilter = new LOMSimpleFilter();
            _Items = new ItemCollection(this, _Dispatcher, page_updated_handler, new LOMSort(this, new LOMSort(), _Dispatcher));
            _Database = db;
            // The base constructor has already stored parent_folder. A parent that is not a
            // LOMFolder fails on this cast.
            _ServerName = ((LOMFolder)_ParentFolder).ServerName;
            _Name = ((IDatabase)db).Title;
            _FolderType = FolderType.USBER;
            _PageUpdatedEventHandler = page_updated_handler;
        }       

        int _CalcDocsInView(NotesView view, int tentative_count)
        {
            NotesDocument doc = ((IView)view).GetNthDocument(tentative_count); 
            if (doc == null)
                return _CalcDocsInView(view, tentative_count / 2);
            else
            {
                if (((IView)view).GetNthDocument(tentative_count + 1) == null)
                    return tentative_count;
                else
                    return _CalcDocsInView(view, tentative_count + Math.Max(tentative_count / 2, 1));
            }
        }
                

        /// <summary>
        /// page_no is zero-based: page 0 starts at view entry 1 when ascending.
        /// </summary>
        internal void Update(int page_no)
        {
            Int32 total_count;
            if (_ParentFolder != null)
            {
                ItemCollection items = (ItemCollection)_Items;
                items.Clear();

                total_count = 0;
                int page_content = _Dispatcher.ItemsPerPage;
                // LOMSort locks on itself while it builds or removes its view. Locking the same
                // object here keeps the view from being replaced while the page is read.
                lock (items.Sort)
                {
                    NotesView view = ((LOMSort)items.Sort).GetView();
                    NotesViewEntryCollection entries = ((IView)view).AllEntries;
                    // The total count covers every entry of the view, not just the page being
                    // loaded.
                    total_count = ((IViewEntryCollection)entries).Count;

                    NotesViewEntry view_entry;
                    Next next;
                    int calc_next;
                    
                    // The view is always ascending. Descending walks it backwards from the end,
                    // past the earlier pages; ascending starts at the first entry of the page.
                    // Positions are 1-based, e.g. 20 per page of 100 entries, page 2 gives entry 41
                    // ascending or entry 60 descending.
                    if (items.Sort.Descending == true)
                    {
                        next = entries.GetPrevEntry;
                        calc_next = ((IViewEntryCollection)entries).Count - page_content * page_no;
                    }
                    else
                    {
                        next = entries.GetNextEntry;
                        calc_next = page_content * page_no + 1;
                    }
                                                       
                    view_entry = ((IViewEntryCollection)entries).GetNthEntry(calc_next);
                    // The loop stops after a full page, at the end of the view, or at an entry
                    // that has no document.
                    for (int i = 0; view_entry != null && ((IViewEntry)view_entry).Document != null && i < page_content; i++)
                    {
                        ((ItemCollection)_Items).AddItem(new LOMItem(((IViewEntry)view_entry).Document, ItemType.CONTACT_PERSON, this, _Dispatcher));
                        // next is bound to GetPrevEntry or GetNextEntry above, so the same loop
                        // walks the view in either direction.
                        view_entry = next(view_entry);
                    }                
                }
                // Listeners get the folder event first; the total count is set before the page
                // event fires.
                FireUpdatedEvent(FolderUpdateInfo.ITEMS);
                ((ItemCollection)_Items).SetTotalItemCount(total_count);
                ((ItemCollection)_Items).FirePageUpdatedEvent(page_no);
            }
            else
            {
                // Each root update throws away the old child folders and builds new ones from the
                // address-book list.
                _SubFolders.Clear();
                foreach(NotesDatabase ab in _AddressBooks)
                {
                    LOMFolder lom_folder = new LOMFolder(ab , (LotusDispatcher)_Dispatcher, this, _Updated, _PageUpdatedEventHandler);
                    _SubFolders.AddFolder(lom_folder);
                }
                FireUpdatedEvent(FolderUpdateInfo.ITEMS);
            }
        }
        
        /// <summary>
        /// Steps from one view entry to the next in a chosen direction.
        /// </summary>
        private delegate NotesViewEntry Next(NotesViewEntry prev);
    }
}
