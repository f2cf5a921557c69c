/*
 * Abstract folder node that holds its parent, sub-folders, items and an optional simple filter,
 * and relies on a DispatcherBase for loading. Loading and filtering both go through the
 * dispatcher's RefreshFolder, and FireUpdatedEvent passes changes on to the folder handler given
 * at construction. Derived classes supply the id, path, name and access value, and set _Items and
 * _FolderType.
 */
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;

namespace ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses
{
	/// <summary>
	/// Summary description for FolderBase.
	/// </summary>
	public abstract class FolderBase : IFolder
	{
	  protected DispatcherBase _Dispatcher;
    protected FolderCollection _SubFolders;
    protected IItemCollection _Items;
    protected IFolder _ParentFolder;
    protected string _FolderFullPath;
    protected FolderType _FolderType;
	  protected FolderUpdatedEventHandler _Updated;
    private IFolderFilter _Filter;

	  public abstract string FolderId {get;}
		public abstract string FolderFullPath {get;}
    public abstract string Name { get; }
    public abstract uint Access { get; }

    public FolderType FolderType
    {
      get
      {
        return _FolderType;
      }
    }

	  public void FireUpdatedEvent(FolderUpdateInfo update_info)
	  {
		  _Updated(this, update_info);
	  }

	  /// <summary>
	  /// _Items stays null after this constructor until a derived class sets it.
	  /// </summary>
	  public FolderBase(IFolder parent_folder, DispatcherBase dispatcher, FolderUpdatedEventHandler folder_updated_handler, PageUpdatedEventHandler page_updated_handler)
	  {
		  _Dispatcher = dispatcher;
		  _ParentFolder = parent_folder;
		  _Updated = folder_updated_handler;
      _SubFolders = new FolderCollection(this, _Dispatcher);
	  }

	  public void PopulateFirstSubLevel()
	  {
		  // Asks the dispatcher for page 0 of this folder, the first page.
		  _Dispatcher.RefreshFolder(this, 0);
	  }
	  #region interface IFolder

    public IFolder ParentFolder
    {
      get
      {
        return _ParentFolder;
      }
    }
		public IItemCollection Items
    {
      get
      {
        return _Items;
      }
    }
		public IFolderCollection Folders
    {
      get
      {
			  return _SubFolders;
      }
    }

    public IFolderFilter SimpleFilter
    {
      get
      {
        return _Filter;
      }
      set
      {
        _Filter = value;

        // Reapplies the new filter on the page being shown, or on page 0 when no item collection
        // exists yet.
        int page = (_Items != null) ? _Items.CurrentPage : 0;

        _Dispatcher.RefreshFolder(this, page);
      }
    }

    public IItemCollection AdvancedSearch(IFolderFilter advanced_filter)
    {
      if (_FolderType == FolderType.Contacts)
        return null;

      return null;
    }

    #endregion
	}
}
