/*
 * Holds one page of a folder's items along with the folder's total item count, current page and
 * last loaded page, and is exposed to COM. Page changes go out to the dispatcher's RefreshFolder.
 * Clear, AddItem, SetTotalItemCount and FirePageUpdatedEvent fill the collection in, the last one
 * recording the page and raising the page handler. Adding and removing items also go to the
 * dispatcher and first reset LastUpdatedPage to -1.
 */
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;

namespace ZentaTor.MessagingSystemCollaboration.CommonClasses
{
	/// <summary>
	/// Summary description for ItemCollection.
	/// </summary>
  /// 
  [ComVisible(true), GuidAttribute("E7ED9AC4-7312-4797-9586-B9EAF414CA8D")]
	public class ItemCollection : IItemCollection
	{
		private CommonClasses.BaseClasses.DispatcherBase _Dispatcher;
    private IFolder _Folder;

    private ReaderWriterLock _ReaderWriterLock = new ReaderWriterLock();
    private List<IItem> _InnerList = new List<IItem>();

		private int _TotalItemCount = 0;
		private int _CurrentPage = 0;
		/// <summary>
		/// A value of -1 means no page is marked as loaded.
		/// </summary>
		private int _LastUpdatedPage = -1;

	  private PageUpdatedEventHandler _PageUpdated;
		private CommonClasses.BaseClasses.SortBase _Sort;

		public void BeginRead()
		{
			_ReaderWriterLock.AcquireReaderLock(10000);
		}
		public void EndRead()
		{
			_ReaderWriterLock.ReleaseReaderLock();
		}
    public ISort Sort
    {
      get
      {
        return _Sort;
      }
    }

    public void AddNewContactItem()
    {
		  _LastUpdatedPage = -1; // To display the new item upon saving
		  _Dispatcher.AddNewItem(_Folder, ItemType.Contact);
    }

    public int PageItemCount
    {
      get
      {
        return _InnerList.Count;
      }
    }
		public void Remove(IItem item)
		{
			// Marks no page as loaded before the dispatcher removes the item.
			_LastUpdatedPage = -1;
			_Dispatcher.RemoveItem(item);
		}
    public int CurrentPage
    {
      get
      {
        return _CurrentPage;
      }
      set
      {
        // Setting the same page again does nothing; ForceSetCurrentPageNo changes the page without
        // a refresh.
        if (value != _CurrentPage)
        {
          _CurrentPage = value;
          _Dispatcher.RefreshFolder(_Folder, value);
        }
      }
    }

    public int TotalPageCount
    {
      get
      {
        // Gives the zero-based index of the last page: with 100 per page, 250 items give 250/100 =
        // 2 with remainder 50, so 2, while 200 items give 2 with remainder 0, so 1, and 0 items
        // give 0.
        int modulu = _TotalItemCount % _Dispatcher.ItemsPerPage;
        int total_page_count = _TotalItemCount / _Dispatcher.ItemsPerPage;

        return (modulu == 0) && (total_page_count > 0) ? total_page_count - 1 : total_page_count;
      }
    }

    public int TotalItemCount
    {
      get
      {
        return _TotalItemCount;
      }
    }

    public IItem this[int index]
    {
      get
      {
        return _InnerList[index];
      }
    }

	  public void FirePageUpdatedEvent(int updated_pagex_index)
	  {
			// Both page fields are set before the handler runs, so the handler already sees the
			// new page.
			_CurrentPage = updated_pagex_index;
			_LastUpdatedPage = updated_pagex_index;
			_PageUpdated(_Folder, updated_pagex_index);
	  }

	public void ForceSetCurrentPageNo(int current_page_no)
	{
		  _CurrentPage = current_page_no;
	}

    public void SetTotalItemCount(int total_item_count)
    {
      _TotalItemCount = total_item_count;
    }

    public void Clear()
    {
      try
      {
        _ReaderWriterLock.AcquireWriterLock(10000);

        _InnerList.Clear();
        // Resets the total but keeps the current and last updated page.
        _TotalItemCount = 0;
      }
      finally
      {
        _ReaderWriterLock.ReleaseWriterLock();
      }
    }

    public void AddItem(IItem item)
    {
      try
      {
        _ReaderWriterLock.AcquireWriterLock(10000);

        _InnerList.Add(item);
      }
      finally
      {
        _ReaderWriterLock.ReleaseWriterLock();
      }
    }

		public void ForceSetLastUpdatedPage(int value)
		{
			_LastUpdatedPage = value;
		}

    public int LastUpdatedPage
    {
      get
      {
        return _LastUpdatedPage;
      }
    }
    public ItemCollection(IFolder folder, CommonClasses.BaseClasses.DispatcherBase dispatcher,
      PageUpdatedEventHandler page_updated_handler, CommonClasses.BaseClasses.SortBase sort)
    {
      _Dispatcher = dispatcher;
      _Folder = folder;
		  _PageUpdated = page_updated_handler;
      _Sort = sort;
    }
	}
}
