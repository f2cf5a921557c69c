/*
 * Base item that ties item data to its folder and dispatcher; derived classes set the data and
 * type, and Edit does nothing unless overridden.
 */
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;

namespace ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses
{
	/// <summary>
	/// Summary description for ItemBase.
	/// </summary>
	/// 
	public class ItemBase : IItem
	{
		protected IItemData _ItemData;
		protected IFolder _Folder;
		protected ItemType _ItemType;
		protected DispatcherBase _Dispatcher;

		public ItemBase(IFolder folder, DispatcherBase dispatcher)
		{
			_Dispatcher = dispatcher;
			_Folder = folder;
		}
		public IFolder Folder
		{
			get
			{
				return _Folder;
			}
		}

		public IItemData ItemData
		{
			get
			{
				return _ItemData;
			}
		}

		public ItemType ItemType
		{
			get
			{
				return _ItemType;
			}
		}

		public virtual void Edit()
		{
		}

		public override string ToString()
		{
			// Throws if a derived class has not set _ItemData.
			return _ItemData.ToString();
		}
	}
}
