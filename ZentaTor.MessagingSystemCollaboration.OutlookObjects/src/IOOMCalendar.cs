/*
 * Declares a COM-visible calendar contract that extends ICalendar with two methods returning entry
 * ID strings: one for the calendar itself and one for the store that holds it.
 */
namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    using Microsoft.Office.Interop.Outlook;
    using System;
    using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
    using ZentaTor.MessagingSystemCollaboration.CommonClasses;
    using ZentaTor.MessagingSystemCollaboration.OutlookObjects.MAPIRecurrencePatterns;
    using System.Runtime.InteropServices;
    using System.Timers;

    [Guid("AB60243C-E324-4134-902F-D9668A859C89"), ComVisible(true)]
    public interface IOOMCalendar : ICalendar
    {
        string GetCalendarEntryID();
        string GetStoreEntryID();
    }
}
