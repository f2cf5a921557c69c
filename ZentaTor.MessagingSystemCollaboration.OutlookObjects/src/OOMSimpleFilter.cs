/*
 * Builds the contact search filter in two forms: a text query that joins each item's condition
 * with " and ", and a MAPI restriction that ANDs each item's content restriction. Each filter item
 * maps its field type to a MAPI property tag and matches the search argument as a case-insensitive
 * substring. The e-mail field uses whatever tag the caller passes, so it follows the folder's
 * resolved e-mail tag.
 */
using System;
using System.Runtime.InteropServices;

using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses;

using MAPI33;
using MAPI33.MapiRestrictions;
using MAPI33.MapiTypes;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
	#region OOMSimpleFilter

	[Guid("4CCF838B-579A-409b-8D12-EAA608139E77")]
	[ComVisible(true)]
	public class OOMSimpleFilter : SimpleFilterBase
	{
		#region Public Methods

        public override IFilterItem CreateFilterItem(FilterItemType filter_item_type)
        {
            return new OOMSimpleFilterItem(filter_item_type);
        }

        public override string ToString()
		{
			string result = string.Empty;

			// filter items
            for (int i = 0; i < _InnerList.Count; i++)
            {
                OOMSimpleFilterItem filter_item = ((OOMSimpleFilterItem)_InnerList[i]);

				// Only the empty string is rejected here; a null argument passes this check.
				if (filter_item.SearchArgument == string.Empty)
				{
					// Throw MessagingSystemCollaborationException
					throw new MessagingSystemCollaborationException("Search argument cannot be null!");
				}

                // The separator goes between items only, so items A and B give "A and B", and an
                // empty list gives an empty string.
                if (i != _InnerList.Count - 1)
                {
                    result += filter_item.ToString() + " and ";
                }
                else
                {
                    result += filter_item.ToString();
                }
            }

			return result;
		}

        public Restriction ToRestriction(Tags email_tag)
        {
            // An empty filter yields null rather than an empty And, so callers must handle having
            // no restriction.
            if (_InnerList.Count > 0)
            {
                Restriction[] restrictions = new Restriction[_InnerList.Count];
                for (int i = 0; i < restrictions.Length ;i++)
                {
                    restrictions[i] = ((OOMSimpleFilterItem)_InnerList[i]).ToRestriction(email_tag);
                }

                return new And(restrictions);
            }

            return null;
        }

		#endregion  // Public Methods
	}

	#endregion  // OOMSimpleFilter

    #region OOMSimpleFilterItem

	[Guid("7657EB4F-9061-43a6-961C-351439833B73")]
	[ComVisible(true)]
	public class OOMSimpleFilterItem : FilterItemBase
    {     
        public override string ToString()
        {
            // Doubles embedded quotes so the argument stays inside its quoted literal; a null
            // argument stays null.
            string search_argument = _SearchArgument == null ? null : _SearchArgument.Replace("\"", "\"\"");

            // For field lastName and argument Sm this gives (([lastName]>="Sm'" and
            // [lastName]<="SmZ") or ([lastName]="Sm")).
            return String.Format(
                                    "(([{0}]>=\"{1}'\" and [{0}]<=\"{1}Z\") or ([{0}]=\"{1}\"))", 
                                    _FieldName,
                                    search_argument);
        }

        private Restriction _ComposeRestriction(Tags mapi_tag)
        {
            MapiString mapiString = new MapiString(mapi_tag, _SearchArgument);
            // SubString with IgnoreCase means "sm" matches both "Smith" and "Osmond".
            return new Content(Content.TYPES.SubString | Content.TYPES.IgnoreCase, mapi_tag, mapiString);
        }

        public Restriction ToRestriction(Tags email_tag)
        {
            // Filter types not listed below keep default(Tags).
            Tags mapi_tag = default(Tags);

            switch (_FilterItemType)
            {
                case FilterItemType.firstName:
                    mapi_tag = Tags.PR_GIVEN_NAME;
                    break;
                case FilterItemType.lastName:
                    mapi_tag = Tags.PR_SURNAME;
                    break;
                case FilterItemType.companyName:
                    mapi_tag = Tags.PR_COMPANY_NAME;
                    break;
                case FilterItemType.businessTelephoneNumber:
                    mapi_tag = Tags.PR_BUSINESS_TELEPHONE_NUMBER;
                    break;
                case FilterItemType.email:
                    // The folder's e-mail tag, as the page columns and sorting use.
                    mapi_tag = email_tag;
                    break;
                case FilterItemType.mobileTelephoneNumber:
                    mapi_tag = Tags.PR_MOBILE_TELEPHONE_NUMBER;
                    break;
            }

            // First-name searches also match the display name, so the Or holds when either
            // property contains the argument.
            if (_FilterItemType == FilterItemType.firstName)
            {
                return new Or(new Restriction[] { _ComposeRestriction(Tags.PR_DISPLAY_NAME), _ComposeRestriction(mapi_tag) });
            }

            return _ComposeRestriction(mapi_tag);
        }

		#region Constructors

		public OOMSimpleFilterItem(FilterItemType filter_item_type) : base(filter_item_type)
		{
			// The enum member's name, such as "lastName", becomes the bracketed field name that
			// ToString emits.
			_FieldName = filter_item_type.ToString();
		}

		#endregion  // Constructors
	}

	#endregion  // OOMSimpleFilterItem
}
