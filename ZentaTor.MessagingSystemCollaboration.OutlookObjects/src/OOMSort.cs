/*
 * Holds the current sort field and direction for a folder's items and turns them into a MAPI sort
 * order. SetSort stores new values, resets the item collection's last updated page and asks the
 * dispatcher to refresh the folder's current page. ToSortOrderSet builds the MAPI sort order from
 * these values. Each field maps to a fixed MAPI tag except e-mail, which uses the folder's
 * resolved e-mail tag.
 */
using System;
using System.Runtime.InteropServices;

using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses;

using MAPI33;
using MAPI33.MapiRestrictions;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    #region OOMSort

    [ComVisible(true)]
    [Guid("F4E01207-B477-48e3-A2DA-86CC036F03F7")]
    public class OOMSort: SortBase
    {
        #region Private Data Members

        /// <summary>
        /// Stays null when the parameterless constructor is used.
        /// </summary>
        private OOMFolder _Folder;

        #endregion  // Private Data Members
        #region Constructors

        internal OOMSort()
        {
        }

        internal OOMSort(OOMFolder folder, SortBase prev_sort, DispatcherBase dispatcher)
            : base(prev_sort, dispatcher)
        {
            _Folder = folder;
        }

        #endregion  // Constructors
        #region Public Methods
        // set fields and sort by refreshing ...
        public override void SetSort(ZentaTor.MessagingSystemCollaboration.CommonInterfaces.FilterItemType field, bool descending)
        {
            // Setting the same field and direction again does nothing, so no refresh is triggered.
            if (_SortField != field || _Descending != descending)
            {
                // Without a dispatcher the new field and direction are not stored either.
                if (_Dispatcher != null)
                {
                    _Descending = descending;
                    _SortField = field;

                    (_Folder.Items as ItemCollection).ForceSetLastUpdatedPage(-1);

                    // Refreshes at the current page number, so the view stays on that page under
                    // the new order.
                    _Dispatcher.RefreshFolder(_Folder, _Folder.Items.CurrentPage);
                }
            }
        }

        public static bool operator ==(OOMSort a, OOMSort b)
        {
            // Casting both sides to SortBase uses the base operator rather than calling this one
            // again.
            return ((SortBase)a == (SortBase)b);
        }

        public static bool operator !=(OOMSort a, OOMSort b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion  // Public Methods
		#region ToString methods

		internal SortOrderSet ToSortOrderSet()
		{
			// A single sort column; Expanded and Categories are zero, so nothing is grouped.
			SortOrderSet retVal = new SortOrderSet(1);
			SortOrder sortOrder = new SortOrder();
            sortOrder.Tag = ToMAPITag();
			sortOrder.Order= _Descending ? SortOrder.TYPE.Descending : SortOrder.TYPE.Ascending ;
			retVal.Expanded=0;
			retVal.Categories=0;
			retVal.Segments[0]=sortOrder;
			return retVal;
		}

        internal Tags ToMAPITag()
        {
            switch (_SortField)
            {
                case ZentaTor.MessagingSystemCollaboration.CommonInterfaces.FilterItemType.firstName:
                    return Tags.PR_GIVEN_NAME;

                case ZentaTor.MessagingSystemCollaboration.CommonInterfaces.FilterItemType.lastName:
                    return Tags.PR_SURNAME;

                case ZentaTor.MessagingSystemCollaboration.CommonInterfaces.FilterItemType.email:
                    // Follows the folder's e-mail tag, which is PR_NULL if its named-property
                    // lookup failed.
                    return _Folder.GetEmailTag();

                case ZentaTor.MessagingSystemCollaboration.CommonInterfaces.FilterItemType.mobileTelephoneNumber:
                    return Tags.PR_MOBILE_TELEPHONE_NUMBER;

                case ZentaTor.MessagingSystemCollaboration.CommonInterfaces.FilterItemType.businessTelephoneNumber:
                    return Tags.PR_BUSINESS_TELEPHONE_NUMBER;

                case ZentaTor.MessagingSystemCollaboration.CommonInterfaces.FilterItemType.companyName:
                    return Tags.PR_COMPANY_NAME;

                // Any other field, such as one with no MAPI mapping, throws.
                default:

                    // Throw MessagingSystemCollaborationException
                    throw new MessagingSystemCollaborationException("OOMSort: Invalid enumeration member!");
            }
        }

		#endregion  // ToString methods
    }

    #endregion  // OOMSort
}
