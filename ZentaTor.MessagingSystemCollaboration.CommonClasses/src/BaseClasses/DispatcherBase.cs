/*
 * Abstract base for back ends that read and change a messaging store's folders, items, contacts
 * and calendars, with page size set by ItemsPerPage. Derived classes supply the abstract lookups,
 * calendar mining and folder refresh, and folders and collections call RefreshFolder, AddNewItem
 * and the like on it. The constructor's two handlers stay private and are reached only through the
 * protected _FolderUpdated and _PageUpdated methods, which the inner delegate fields point at.
 * Start and Stop only write a trace line here, so overrides do the real work.
 */
using System;
using System.Threading;

using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;

namespace ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses
{
	/// <summary>
	/// Summary description for DispatcherBase.
	/// </summary>
	public abstract class DispatcherBase 
	{
		/// <summary>
		/// IsRunning is true exactly when this is non-null, and no code in this class assigns it.
		/// </summary>
		protected Thread _UpdateThread;
		protected bool _ShutDownThread;
		private FolderUpdatedEventHandler _FolderUpdatedHandler;
		protected FolderUpdatedEventHandler _FolderUpdatedInnerHandler;
		private PageUpdatedEventHandler _PageUpdatedHandler;
		protected PageUpdatedEventHandler _PageUpdatedInnerHandler;
    protected ManualResetEvent _Terminate = new ManualResetEvent(false);

		/// <summary>
		/// Page size read by ItemCollection.TotalPageCount, which divides by it, so it must stay
		/// above zero.
		/// </summary>
		protected int _ItemsPerPage = 100;

		public abstract IItemData CurrentUser { get; }
		public abstract IItemCollection GetContactsByKeyword(string keyword, string[] search_locations);
		public abstract IItemData GetContactDataByPhoneNumber(String phone_number, string[] search_locations);
		public abstract void MineCalendar(CalendarUpdatedEventHandler updated, string[] emails, DateTime calendar_time, params Object[] parameters);
		public abstract void AbortCalendarMining();
		public abstract void RefreshFolder(IFolder folder, int page_no);

		public abstract void AddNewItem(IFolder folder, ItemType item_type);
		public abstract void RemoveItem(IItem item);
		public abstract void AddNewFolder(IFolder folder);
		public abstract void RemoveFolder(IFolder folder);

    protected void _FolderUpdated(IFolder folder, FolderUpdateInfo update_info)
    {
      _FolderUpdatedHandler(folder, update_info);
    }

    protected void _PageUpdated(IFolder folder, int updated_page)
    {
      _PageUpdatedHandler(folder, updated_page);
    }

    public DispatcherBase(FolderUpdatedEventHandler folder_updated_handler, PageUpdatedEventHandler page_updated_handler)
		{
      // Both inner delegates forward through the methods above to the handlers stored below, so a
      // null outer handler fails only when the event is raised.
      _FolderUpdatedInnerHandler = new FolderUpdatedEventHandler(_FolderUpdated);
			_PageUpdatedInnerHandler = new PageUpdatedEventHandler(_PageUpdated);

			_FolderUpdatedHandler = folder_updated_handler;
			_PageUpdatedHandler = page_updated_handler;
		}

    public virtual void Start()
    {
      System.Diagnostics.Trace.WriteLine("Dispatcher " + GetType().Name + " is being started.",
        "Normal Behaviour");
    }

    public virtual void Stop()
    {			
      System.Diagnostics.Trace.WriteLine("Dispatcher " + GetType().Name + " is being stopped.",
          "Normal Behaviour");
    }

		public virtual bool SendEmail(String recipient, string subject, string body)
		{
			return false;
		}
    public virtual bool TryShowCalendarEntry(ICalendarEntry entry)
    {
      return false;
    }

		/// <summary>
		/// Each call builds a new, empty collection whose owning folder is null.
		/// </summary>
		public IFolderCollection GetRootFolders()
		{
			return new FolderCollection(null, this);
		}

		public int ItemsPerPage
		{
			get
			{
				return _ItemsPerPage;
			}
			set
			{
				_ItemsPerPage = value;
			}
		}

    public bool IsRunning
    {
      get
      {
        return (_UpdateThread == null) ? false : true;
      }
    }
	}
}
