/*
 * Wraps a MAPI folder, or a placeholder address-book root, as an IFolder for the common
 * collaboration layer. The main constructors read the display name, entry id, container class and
 * store entry id in one GetProps call. From these they derive the folder's path, type, access
 * level and e-mail property tag. A child folder takes its store from its parent, and its path is
 * the parent's path plus its own name. Sorting and item loading read the e-mail tag through
 * GetEmailTag, so construction must finish first; the placeholder constructor skips MAPI and uses
 * a fixed path, tag and counter-based id.
 */
using System;
using System.Runtime.InteropServices;

using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using MAPI33;
using MAPI33.MapiRestrictions;
using MAPI33.MapiTypes;

using OutlookObj = Microsoft.Office.Interop.Outlook;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
	#region OOMFolder

	[Guid("9ABE4C3B-2982-48e3-9B33-104009C87EFB")]
	[ComVisible(true)]
	public class OOMFolder : FolderBase, IFolder
	{
		#region Private Data Members
		/// <summary>
		/// Shared by all instances; it gives an id to the placeholder folder and to folders whose
		/// entry id is not binary, so generated ids such as "1" and "2" do not repeat between them.
		/// </summary>
		private static int _IdCounter=0;

        /// <summary>
        /// Starts as read-only and is replaced with the PR_ACCESS bits read during construction;
        /// the placeholder folder keeps this default.
        /// </summary>
        private MAPI33.WellKnownValues.PR_ACCESS _Access = MAPI33.WellKnownValues.PR_ACCESS.PR_ACCESS_READ;
        /// <summary>
        /// A root folder gets this from the caller through Store; each child copies its parent's
        /// value during construction.
        /// </summary>
        private IMsgStore _Store;
        private MapiBinary _StoreID;
        private string _EntryID;

		/// <summary>
		/// Property tag used to read and match e-mail addresses in this folder; it is PR_NULL when
		/// the named-property lookup fails.
		/// </summary>
		private Tags _EmailTag;
		public const int EmailPropName=0x8084;

        #endregion  // Private Data Members
		#region Public overrides

		public override string FolderId
		{ 
			get	
			{ 
				return _EntryID.ToString();
			}
		}

		public override string FolderFullPath
		{
			get
			{
				return _FolderFullPath;
			}
		}
		
		public override string Name
		{
			get
			{
				// The path starts with two backslashes, so dropping the first one leaves an empty
				// first segment; for \\Address Book the split gives "", "Address Book" and the
				// name is "Address Book", and for \\Contacts\Work it is "Work".
				string[] split_path = _FolderFullPath.Substring(1).Split('\\');

                return split_path[split_path.Length-1];
			}
		}

        public override uint Access
        {
            get
            {
                return (uint)_Access;
            }
        }

        public override string ToString()
        {
            return Name;
        }

		#endregion
		#region Internals

		internal Tags GetEmailTag()
		{
			return _EmailTag;
		}

		public MapiBinary StoreId
		{
			get { return _StoreID; }
		}

		internal IMsgStore Store
		{
			get { return _Store; }
			set { _Store = value; }
		}

		internal string EntryID
		{
			get { return _EntryID; }
		}

		#endregion  // Internals
		#region Constructors

		internal OOMFolder(IFolder parent_folder, 
                           IMAPIFolder folder, 
                           OutlookDispatcher dispatcher, 
                           FolderUpdatedEventHandler folder_updated_handler, 
                           PageUpdatedEventHandler page_updated_handler)
			: base(parent_folder, dispatcher, folder_updated_handler, page_updated_handler)
		{
			// The name argument is only used when parent_folder is null; a child takes its name
			// from PR_DISPLAY_NAME, so an empty name is passed.
			_OOMFolder(parent_folder, folder, dispatcher, folder_updated_handler, page_updated_handler, "");
		}

		internal OOMFolder( IMAPIFolder folder, 
                            OutlookDispatcher dispatcher, 
                            FolderUpdatedEventHandler folder_updated_handler, 
                            PageUpdatedEventHandler page_updated_handler,
                            string name,
                            MapiBinary storeID)
			: base(null, dispatcher, folder_updated_handler, page_updated_handler)
		{
			_OOMFolder(null, folder, dispatcher, folder_updated_handler, page_updated_handler, name);
			// Assigned after the shared setup, because that setup only fills the store id for
			// child folders.
			_StoreID = storeID;
		}

		private void _OOMFolder(IFolder parent_folder, 
                                IMAPIFolder folder, 
                                OutlookDispatcher dispatcher, 
                                FolderUpdatedEventHandler folder_updated_handler, 
                                PageUpdatedEventHandler page_updated_handler,
							    string name)
		{
			// Create Items
			_Items = new ItemCollection(this, _Dispatcher, page_updated_handler, new OOMSort(this, new OOMSort(), _Dispatcher));

			// Get Folder Data
			Value[] mapiTags;
			// Requests four properties in a fixed order; the code below reads the results by index
			// 0 to 3 in this same order.
			Error hresult = folder.GetProps(new Tags[] 
				{	Tags.PR_DISPLAY_NAME, 
					Tags.PR_ENTRYID, 
					Tags.PR_CONTAINER_CLASS,
					Tags.PR_STORE_ENTRYID }, 0, out mapiTags);
			if (hresult != Error.NoError)
			{
				// Partial success is accepted as long as the name, entry id and store entry id
				// came back with their expected types; only a missing container class is
				// tolerated.
				if (Error.ErrorsReturned == hresult)
				{
					if (!(mapiTags[0] is MapiString) || !(mapiTags[1] is MapiBinary) || !(mapiTags[3] is MapiBinary))
					{
						throw new MessagingSystemCollaborationException("Could not get folder name or entryid: " + hresult.ToString());	
					}
				}
				else
				{
					throw new MessagingSystemCollaborationException("Could not get folder properties: " + hresult.ToString());	
				}
			}

			// Entry Id
			MapiBinary entry_id = mapiTags[1] as MapiBinary;
			// Falls back to a number from the shared counter when the entry id did not come back
			// as binary data.
			if (entry_id == null)
			{
				lock (this)
				{
					_EntryID = "" + (++_IdCounter);
				}
			}
			else
			{
				_EntryID = entry_id.ToString();
			}

			// Init Folder
			if (parent_folder == null)
			{
				// A root path is two backslashes plus the given name, so "Mailbox" gives
				// \\Mailbox.
				_FolderFullPath = "\\\\" + name;
				_FolderType = FolderType.root_items_folder;
			}
			else
			{
				// The parent must be an OOMFolder, since its Store is copied; another IFolder type
				// makes the cast yield null.
				_Store = (parent_folder as OOMFolder).Store;
				_StoreID =  mapiTags[3] as MapiBinary;
				_FolderFullPath = parent_folder.FolderFullPath + "\\" + (mapiTags[0] as MapiString).Value;
				// Only the container class "IPF.Contact" marks a contacts folder; a missing or
				// different class gives others_folder.
				if ((mapiTags[2] is MapiString) && ((mapiTags[2] as MapiString).Value == "IPF.Contact"))
				{
					_FolderType = FolderType.contacts_folder;
				}
				else
				{
					_FolderType = FolderType.others_folder;
				}
			}

            // Get Access level
            _SetAccessLevel(folder);
		}

        private void _SetAccessLevel(OutlookObj.MAPIFolder folder)
        {
            object mapi_object = folder.MAPIOBJECT;
            IntPtr ptr = Marshal.GetIUnknownForObject(mapi_object);
            using (IMAPIFolder f = (IMAPIFolder)ptr)
            {
                _SetAccessLevel(f);
            }

            if (Marshal.IsComObject(mapi_object)) Marshal.ReleaseComObject(mapi_object);
        }

        private void _SetAccessLevel(IMAPIFolder mapi_folder)
        {
            Tags[] tags = new Tags[] { Tags.PR_ACCESS };
            Value[] mapiTags;
            Error hresult = mapi_folder.GetProps(tags, IMAPIProp.FLAGS.Unicode, out mapiTags);
            // Expects PR_ACCESS back as a 32-bit integer in the first slot; the bits are stored
            // unchanged and exposed through Access.
            _Access = (WellKnownValues.PR_ACCESS)((MapiInt32)mapiTags[0]).Value;

            // The e-mail tag is resolved during construction, so it is in place before sorting,
            // filtering or items ask for it.
            SetEmailTag(mapi_folder);
        }
		private void SetEmailTag(IMAPIFolder mapi_folder)
		{
			// Looks up one named property in the address property set, with id EmailPropName and
			// Unicode type.
			MAPINAMEID[] myTag_name = new MAPINAMEID[] {new MAPINAMEIDInt(WellKnownValues.PSGUID.PSGUID_ADDRESS, EmailPropName, TagTypes.Unicode)};
			Tags []myTag = new Tags[1];
			Error hresult = mapi_folder.GetIDsFromNames(myTag_name, IMAPIProp.FLAGS.PS_MAPI, out myTag);
			if (hresult != Error.NoError) 
			{
				// error
				myTag[0] = Tags.PR_NULL;
			}
			else
			{
				// On success the type bits are set to Unicode, so the tag reads and matches the
				// value as a wide string.
				myTag[0] |= Tags.PT_UNICODE;
			}

			this._EmailTag = myTag[0]; // save tag for later use		
		}		 

		#endregion  // Constructors

		#region Dummy Folder Constructor

		internal OOMFolder(OutlookDispatcher dispatcher, 
                            FolderUpdatedEventHandler folder_updated_handler, 
                            PageUpdatedEventHandler page_updated_handler)
			: base(null, dispatcher, folder_updated_handler, page_updated_handler)
		{
			// Create Items
			_Items = new ItemCollection(this, _Dispatcher, page_updated_handler, new OOMSort());
			_FolderType = FolderType.dummy_root;
			_FolderFullPath = "\\\\Address Book";
			// A fixed SMTP address tag, since there is no MAPI folder to resolve a named property
			// from.
			_EmailTag = Tags.PR_SMTP_ADDRESS_W;
            lock (this)
            {
                _EntryID = "" + (++_IdCounter);
            }
		}

		#endregion  // Dummy Folder Constructor
	}

	#endregion  // OOMFolder
}
