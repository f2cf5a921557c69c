/*
 * Wraps one Outlook contact, address entry or distribution list as an IItem, turning it into item
 * data plus an item type and entry id. The object-based constructor tries contact data first,
 * which accepts ContactItem and AddressEntry and reaches their MAPI properties through MAPIOBJECT.
 * If that gives nothing, it tries distribution-list data for DistListItem, and any other object
 * makes it throw. The row-based constructor builds contact data straight from MAPI property
 * values. Contact data reads e-mail through the owning folder's e-mail tag when that folder is an
 * OOMFolder.
 */
using System;
using System.Runtime.InteropServices;

using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses;
using MAPI33;
using MAPI33.MapiRestrictions;
using OutlookObj = Microsoft.Office.Interop.Outlook;
using MAPI33.MapiTypes;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
	#region OOMItem
    using System.Runtime.InteropServices;

	[ComVisible(true)]
    [Guid("CA68A1A6-3CE1-4f44-B392-A716523C0068")]
	public class OOMItem : ItemBase, IItem
	{
		#region Private Data Members

		private string _EntryID;

		#endregion
        #region Private Stuff

        // http://msdn2.microsoft.com/en-us/library/dd317470.aspx ol_object_class
        private ItemType _ExtractItemType(OutlookObj.OlObjectClass ol_object_class)
        {
            // Only contacts, distribution lists and appointments map to a known type; every other
            // class becomes unknown_item.
            switch (ol_object_class)
            {
                case OutlookObj.OlObjectClass.olContact:

                    return ItemType.contact_item;

                case OutlookObj.OlObjectClass.olDistributionList:

                    return ItemType.distribution_list_item;

                case OutlookObj.OlObjectClass.olAppointment:

                    return ItemType.appointment_item;

                default:

                    return ItemType.unknown_item;
            }
        }

        /// <summary>
        /// The entry id is passed by reference so OOMContactData can fill it from the property row.
        /// </summary>
        private IItemData _CreateContactData(Value[] tags, ref string entry_id)
        {
            return new OOMContactData(tags, ref entry_id, this);
        }

        private IItemData _CreateContactData(  object item,    // DistListItem or Contact Item
                                                ref ItemType item_type,
                                                ref string entry_id)
        {
            object mapi_object = null;
            IntPtr ptr;

            // Objects that are neither ContactItem nor AddressEntry return null, which tells the
            // constructor to try the distribution-list path.
            OutlookObj.ContactItem outlook_item = item as OutlookObj.ContactItem;
            if (outlook_item != null)
            {
                string debug_str = "Item Details... type: ContactItem";
                // Contact item
                item_type = _ExtractItemType(outlook_item.Class);
                debug_str += "; class: " + item_type.ToString();
                entry_id = outlook_item.EntryID;
                debug_str += "; entry_id aqcuired";

                mapi_object = outlook_item.MAPIOBJECT;
                debug_str += "; mapi_object aqcuired: " + mapi_object.ToString();

            }
            else
            {
                // AddressEntry (Temporarely open contact)
                OutlookObj.AddressEntry outlook_address_entry = item as OutlookObj.AddressEntry;
                if (outlook_address_entry != null)
                {
                    item_type = _ExtractItemType(outlook_address_entry.Class);
                    // An address entry has ID rather than EntryID, and that value serves as the
                    // entry id.
                    entry_id = outlook_address_entry.ID;
                    mapi_object = outlook_address_entry.MAPIOBJECT;
                }
                else
                {
                    // Not contact item or temporarily item
                    return null;
                }
            }

            // Get IMAPIProp out of MAPIOBJECT
            ptr = Marshal.GetIUnknownForObject(mapi_object);
            // The IUnknown pointer is wrapped as IMAPIProp so OOMContactData can read the item's
            // properties directly.
            IMAPIProp mapiItem = (IMAPIProp)ptr;

            Tags EmailTag;
            // Uses the folder's resolved e-mail tag; when _Folder is not an OOMFolder, including
            // null, the plain SMTP address tag is used.
            if (_Folder is OOMFolder)
            {
                // WABETAG, passed to OOMContactData
                EmailTag = (_Folder as OOMFolder).GetEmailTag();
            }
            else
            {
                EmailTag = Tags.PR_SMTP_ADDRESS;
            }

            // Built before the wrapper is disposed on the next line, because it reads its
            // properties from mapiItem.
            IItemData item_data = new OOMContactData(mapiItem, EmailTag, this);

            ((__MAPI33__INTERNALS__.Unknown)mapiItem).Dispose();

            return item_data;
        }

        private IOOMDistributionListData _CreateDistListData(object item,    // DistListItem or Contact Item
                                                            ref ItemType item_type,
                                                            ref string entry_id)
        {
            OutlookObj.DistListItem outlook_item = item as OutlookObj.DistListItem;
            if (outlook_item != null)
            {
                entry_id = outlook_item.EntryID;
                item_type = _ExtractItemType(outlook_item.Class);

                // Only the list's DLName is passed on to the list data.
                return new OOMDistributionListData(outlook_item.DLName, this);
            }

            return null;
        }
        #endregion
        #region Public overrides

        /// <summary>
        /// Sets the collection's last updated page to -1 before the dispatcher edits the item, the
        /// same reset SetSort makes before a refresh.
        /// </summary>
        public override void Edit()
        {
            (this._Folder.Items as ItemCollection).ForceSetLastUpdatedPage(-1);

            (_Dispatcher as OutlookDispatcher).EditItem(this);
        }

        #endregion  // Public overrides
        #region Internals

        internal string EntryID
		{
			get { return _EntryID; }
		}

		#endregion  // Internals
		#region Constructors

		internal OOMItem(OOMFolder folder, object outlook_item, OutlookDispatcher dispatcher)
			: base(folder, dispatcher)
		{
			// Both builders fill _ItemType and _EntryID of this instance through ref parameters.
			_ItemData = _CreateContactData(outlook_item, ref _ItemType, ref _EntryID);

			// Null here means the object was neither a contact item nor an address entry.
			if (_ItemData == null)
			{
                _ItemData = _CreateDistListData(outlook_item, ref _ItemType, ref _EntryID);

                if (_ItemData == null)
                {
				    // Throw MessagingSystemCollaborationException
				    throw new MessagingSystemCollaborationException("IItem.ctor: Unsupported Item!");
                }
			}
		}
		internal OOMItem(OOMFolder folder, Value[] tags, OutlookDispatcher dispatcher) : 
			base(folder, dispatcher)
		{
			// A property row is always treated as a contact.
			_ItemType = ItemType.contact_item;
			_ItemData = _CreateContactData(tags, ref _EntryID);
		}

		#endregion  // Constructors
	}
	#endregion  // OOMItem
}
