/*
 * Declares three things: the COM-visible calendar entry contract, a struct pairing integer start
 * and end times, and a recurrence kind enum inside a nested namespace.
 */
using System;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using ZentaTor.MessagingSystemCollaboration.OutlookObjects.MAPIRecurrencePatterns;
using System.Runtime.InteropServices;
using System.Timers;
using Microsoft.Office.Interop.Outlook;



namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    [Guid("0D2B49A1-7E56-4658-B7E5-4B453AB75B9B"), ComVisible(true)]
    public interface IOOMCalendarEntry : ICalendarEntry, IItemData
    {
        bool IsVacation();
        string EntryID();
    }

    internal struct StartEndRecord
    {
        public int StartTime;
        public int EndTime;
    }

    namespace MAPIRecurrencePatterns
    {
        /// <summary>
        /// Each member has an explicit value from 0 to 4, so casting an int in that range gives the
        /// matching kind, with 0 meaning no recurrence.
        /// </summary>
        internal enum RecurrenceType { rtNone = 0, rtDaily = 1, rtWeekly = 2, rtMonthly = 3, rtYearly = 4 }
    }

}
