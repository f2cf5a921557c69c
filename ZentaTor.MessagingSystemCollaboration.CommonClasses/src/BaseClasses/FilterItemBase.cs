/*
 * Holds one filter condition: a field name set by derived classes, a filter kind and a search
 * text, exposed to COM under a fixed GUID.
 */
using System;
using System.Runtime.InteropServices;

using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;

namespace ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses
{
	/// <summary>
	/// Summary description for FilterItemBase.
	/// </summary>
	/// 
	[GuidAttribute("FCAC812D-9CBA-4697-AF48-998407DFA35B")]
	[ComVisible(true)]
	public class FilterItemBase : IFilterItem
	{
		protected string _SearchArgument;
		protected string _FieldName;
		protected FilterItemType _FilterItemType;

		public string FieldName 
		{
			get 
			{
				return _FieldName;
			}
		}

		public string SearchArgument 
		{
			get
			{
				return _SearchArgument;
			}
			set
			{
				// Double quotes become single quotes, so He said "hi" is stored as He said 'hi'; a
				// null value throws here.
				_SearchArgument = value.Replace("\"", "\'");
			}
		}

		public FilterItemBase(FilterItemType item_type)
		{
			_FilterItemType = item_type;
		}
	}
}
