/*
 * Sub-folder list of one folder, exposed to COM, that guards its own list with a reader-writer
 * lock. AddFolder, RemoveFolder and Clear change the list under the writer lock, while AddNew and
 * Remove only pass the request to the dispatcher and leave the list as it is. Readers bracket
 * their access with BeginRead and EndRead.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;

namespace ZentaTor.MessagingSystemCollaboration.CommonClasses
{
	/// <summary>
	/// Summary description for FolderCollection.
	/// </summary>
	/// 
	/// 
	[GuidAttribute("54224A12-177F-45d1-8A1B-4CA5BD85BE43")]
	[ComVisible(true)]
	public class FolderCollection : IFolderCollection
	{
    private IFolder _Folder;
		private ReaderWriterLock _ReaderWriterLock = new ReaderWriterLock();
		private List<IFolder> _InnerList = new List<IFolder>();
    private CommonClasses.BaseClasses.DispatcherBase _Dispatcher;

		public void BeginRead()
		{
			// Waits up to 10000 ms, after which the lock throws; each call must be matched by one
			// EndRead on the same thread.
			_ReaderWriterLock.AcquireReaderLock(10000);
		}
		public void EndRead()
		{
			_ReaderWriterLock.ReleaseReaderLock();
		}
    public void AddNew()
    {
      _Dispatcher.AddNewFolder(_Folder);
    }

    public int Count
    {
      get
      {
        return _InnerList.Count;
      }
    }

    public void Remove(IFolder folder)
    {
      _Dispatcher.RemoveFolder(folder);
    }

    public IFolder this[int index]
    {
      get
      {
        return _InnerList[index];
      }
    }

    public IFolder this[String name]
    {
      get
      {
        // Compares upper-cased names, so "Inbox" matches "INBOX"; returns the first match or null,
        // and a null name throws.
        for (int i = 0; i < _InnerList.Count; i++)
          if (_InnerList[i].Name.ToUpper() == name.ToUpper())
            return _InnerList[i];

        return null;
      }
    }

		public void Clear()
		{
			try
			{
				_ReaderWriterLock.AcquireWriterLock(10000);

				_InnerList.Clear();
			}
			finally
			{
				_ReaderWriterLock.ReleaseWriterLock();
			}
		}

		public void AddFolder(IFolder folder)
		{
			try
			{
				_ReaderWriterLock.AcquireWriterLock(10000);

				_InnerList.Add(folder);
			}
			finally
			{
				_ReaderWriterLock.ReleaseWriterLock();
			}
		}
    public void RemoveFolder(IFolder folder)
    {
      try
      {
        _ReaderWriterLock.AcquireWriterLock(10000);

        _InnerList.Remove(folder);
      }
      finally
      {
        _ReaderWriterLock.ReleaseWriterLock();
      }
    }
    public FolderCollection(IFolder folder, CommonClasses.BaseClasses.DispatcherBase dispatcher)
    {
      _Folder = folder;
      _Dispatcher = dispatcher;
    }
	}
}
