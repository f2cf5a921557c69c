/*
 * Read-only view of a calendar entry exposed to COM: attendees, entry and task type, subject,
 * recurrence, importance, due state, categories, the people who created, updated, chair or own it,
 * and its start, end, due and calendar times. Because it extends IItemData, calendar data can be
 * used where item data is expected.
 */
using System;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using System.Runtime.InteropServices;

namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    /// <summary>
    /// The fixed GUID is the interface's COM identity, so changing it breaks COM clients built
    /// against it.
    /// </summary>
    [Guid("BE1BF21E-ED7E-40a1-9AEE-2956A7509E0C"), ComVisible(true)]
    public interface ICalendarData : IItemData
    {
        string ReqiredAttendees {get;}

        string OptionalAttendees { get;}            

        string EntryType { get;}

        int TaskType { get; }
       
        string Subject { get;}

        bool Repeats { get;}

        int Importance { get;}
      
        int DueState { get;}
      
        string Categories { get;}

        string CreatedUserName {get;}

        string UpdatedBy {get;}
    
        string Chair {get;}
       
        string Principal {get;}
       
        string AltChair {get;}

        string AltPrincipal {get;}

        DateTime AppendStartTime { get;}

        DateTime AppendEndTime { get;}

        DateTime StartDate { get;}

        DateTime EndDate { get;}

        DateTime DueDateTime { get;}

        DateTime CalendarDateTime { get;}

    }/* end of ICalendarData */

}
