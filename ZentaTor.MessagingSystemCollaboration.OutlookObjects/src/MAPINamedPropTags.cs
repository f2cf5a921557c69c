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

		// Fixed tags of standard MAPI properties.
		public const A33.Tags PR_ENTRYID=(A33.Tags)0x0FFF0102;
		public const A33.Tags PR_STORE_ENTRYID=(A33.Tags)0x0FFB0102;
		public const A33.Tags PR_LONGTERM_ENTRYID_FROM_TABLE=(A33.Tags)0x66700102;
		public const A33.Tags PR_DISPLAY_NAME=(A33.Tags)0x3001001E;
		public const A33.Tags PR_DISPLAY_NAME_W=(A33.Tags)0x3001001F;
		public const A33.Tags PR_SUBJECT=(A33.Tags)0x0037001E;
		public const A33.Tags PR_HASATTACH=(A33.Tags)0x0E1B000B;
		public const A33.Tags PR_GIVEN_NAME=(A33.Tags)0x3A06001E;
		public const A33.Tags PR_SURNAME=(A33.Tags)0x3A11001E;
		public const A33.Tags PR_COMPANY_NAME=(A33.Tags)0x3A16001E;
		public const A33.Tags PR_SMTP_ADDRESS=(A33.Tags)0x39FE001E;
		public const A33.Tags PR_SMTP_ADDRESS_W=(A33.Tags)0x39FE001F;
		public const A33.Tags PR_EMAIL_ADDRESS=(A33.Tags)0x3003001E;
		public const A33.Tags PR_EMS_AB_HOME_MDB=(A33.Tags)0x8006001E;
		public const A33.Tags PR_MOBILE_TELEPHONE_NUMBER=(A33.Tags)0x3A1C001E;
		public const A33.Tags PR_OFFICE_TELEPHONE_NUMBER=(A33.Tags)0x3A08001E;
		public const A33.Tags PR_OFFICE2_TELEPHONE_NUMBER=(A33.Tags)0x3A1B001E;
		public const A33.Tags PR_HOME_TELEPHONE_NUMBER=(A33.Tags)0x3A09001E;
		public const A33.Tags PR_HOME2_TELEPHONE_NUMBER=(A33.Tags)0x3A2F001E;
		public const A33.Tags PR_OTHER_TELEPHONE_NUMBER=(A33.Tags)0x3A1F001E;
		public const A33.Tags PR_PRIMARY_TELEPHONE_NUMBER=(A33.Tags)0x3A1A001E;
		public const A33.Tags PR_IPM_SUBTREE_ENTRYID=(A33.Tags)0x35E00102;
		public const A33.Tags PR_IPM_APPOINTMENT_ENTRYID=(A33.Tags)0x36D00102;
		public const A33.Tags PR_MDB_PROVIDER=(A33.Tags)0x34140102;
		public const A33.Tags PR_FREE_BUSY_FOR_LOCAL_SITE_ENTRYID=(A33.Tags)0x66220102;
		public const A33.Tags PR_EXCEPTION_STARTTIME=(A33.Tags)0x7FFB0040;
		public const A33.Tags PR_EXCEPTION_ENDTIME=(A33.Tags)0x7FFC0040;
		// Free/busy tags, as OOMCalendarEntry defines them.
		public const A33.Tags PR_FREEBUSY_EMAIL_ADDRESS=OOMCalendarEntry.PR_FREEBUSY_EMAIL_ADDRESS;
		public const A33.Tags PR_FREEBUSY_TENTATIVE_MONTHS=OOMCalendarEntry.PR_FREEBUSY_TENTITATIVE_MONTHS;
		public const A33.Tags PR_FREEBUSY_TENTATIVE_EVENTS=OOMCalendarEntry.PR_FREEBUSY_TENTITATIVE_EVENTS;
		public const A33.Tags PR_FREEBUSY_BUSY_MONTHS=OOMCalendarEntry.PR_FREEBUSY_BUSY_MONTHS;
		public const A33.Tags PR_FREEBUSY_BUSY_EVENTS=OOMCalendarEntry.PR_FREEBUSY_BUSY_EVENTS;
		public const A33.Tags PR_FREEBUSY_OOF_MONTHS=OOMCalendarEntry.PR_FREEBUSY_OOO_MONTHS;
		public const A33.Tags PR_FREEBUSY_OOF_EVENTS=OOMCalendarEntry.PR_FREEBUSY_OOO_EVENTS;
	}
}
