using System;
using A33=MAPI33;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
	/// <summary>
	/// These tags are public static fields, not readonly, and each starts as 1. Code that resolves
	/// the real named property IDs must assign them before any of them is used in a property
	/// lookup.
	/// </summary>
	internal class MAPINamedPropTags
	{
		public MAPINamedPropTags()
		{
		}

		public static A33.Tags PR_RECURRENCE_TYPE=(A33.Tags)1;
		
		
		//ID for the recurrence pattern property. This property can be defined on attachments in the Calendar. attach_rendering, Calendar Item Recurrence Properties PidLidRecurring
		
		public static A33.Tags PR_RECURRENCE_PATTERN=(A33.Tags)1;
		//ID for the recurrence property for a meeting series. This property can be defined on IPM.Appointment and IPM.Task messages. attach_rendering, Calendar Item Recurrence Properties PidLidRecurring
		
		public static A33.Tags PR_RECURRENCE_UNMODIFIED=(A33.Tags)1;
		//ID for the recurring item's Read_only property. This property can be defined on IPM.Appointment and IPM.Task messages. attach_rendering, Calendar Item Recurrence Properties PidLidRecurring
		
		
		public static A33.Tags PR_SHOW_TIME_AS=(A33.Tags)1;
		//Integer value corresponding to a value in the Free/Busy Options dialog box, such as Free or Busy. maps to PidLidIntendedStatus
		
		public static A33.Tags PR_LABEL=(A33.Tags)1;
		//Label or description that the user has given the item. 

		public static A33.Tags PR_ALL_DAY=(A33.Tags)1;
		//Boolean value that is true if the item is an all-day event. attach_rendering, Calendar Item Common Properties PidLidIntendedStatus
		
		public static A33.Tags PR_IS_RECURRING=(A33.Tags)1;
		//This is the ID for the property bag property that indicates whether the event is recurring. Simple MAPI's application is not responsible for maintaining this property.

		public static A33.Tags PR_KEYWORDS=(A33.Tags)1;
		//Multivalued string

		public static A33.Tags PR_START=(A33.Tags)1;
		//ID for the start property. 

		public static A33.Tags PR_END=(A33.Tags)1;
		//ID for the end property. 
		
		public static A33.Tags PR_RECURRENCE_START=(A33.Tags)1;
		//Start of period for which the recurrence is generated, as a time_t value at midnight local time. Only the result of the ICalendar::GetItemOccurrences (PR_RECURRENCE_START) method on an IPM recurring item where the expand option does not equal 0x2 has this property set.

		public static A33.Tags PR_RECURRENCE_END=(A33.Tags)1;
		//End of period for which the recurrence is generated, as a time_t value at midnight local time. Only the results of the ICalendar::GetItemOccurrences (PR_RECURRENCE_END) method on an IPM recurring item where the expand option does not equal 0x2 has this property set.





	}
}
