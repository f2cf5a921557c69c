using System;
using System.Collections.Generic;
using System.Text;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using Microsoft.Office.Interop.Outlook;
using System.Globalization;
using System.Diagnostics;
using MAPI33;
using MAPI33.MapiTypes;


namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    /// <summary>
    /// This class encapsulates the information about an Outlook appointment.
    /// </summary>
    public class OOMCalendarEntry : IOOMCalendarEntry
    {
        /// <summary>
        /// Hardcoded tags that are not defined in the MAPI library
        /// </summary>
        internal  const Tags PR_FREEBUSY_EMAIL_ADDRESS = (Tags)1749614622;
        internal  const Tags PR_FREEBUSY_ALL_MONTHS = (Tags)1750011907;
        internal  const Tags PR_FREEBUSY_ALL_EVENTS = (Tags)1750077698;
        internal  const Tags PR_FREEBUSY_TENTITATIVE_MONTHS = (Tags)1750142979;
        internal  const Tags PR_FREEBUSY_TENTITATIVE_EVENTS = (Tags)1750208770;
        internal  const Tags PR_FREEBUSY_BUSY_MONTHS = (Tags)1750274051;
        internal  const Tags PR_FREEBUSY_BUSY_EVENTS = (Tags)1750339842;
        internal  const Tags PR_FREEBUSY_OOO_MONTHS = (Tags)1750405123;
        internal  const Tags PR_FREEBUSY_OOO_EVENTS = (Tags)1750470914;

        /// <summary>
        /// This should be kept as the number of properties returned by the Outlook query
        /// </summary>
        public const int CalendarColumnCount = 13; 

        /// <summary>
        /// Times are local: the row constructor converts from UTC, and the free/busy path converts
        /// in _addCalendarEntry.
        /// </summary>
        private DateTime _StartTime;
        private DateTime _EndTime;
        private string _Topic;
        private FreeBusyType _Status;
        private bool _IsVacation;
        private string _EntryID;
        private string _StoreID;
        private OOMCalendar _Calendar;

        /// <summary>
        /// This method returns the type of Free-Busy status that the corresponding appointment has.
        /// </summary>
        /// <returns>A FreeBusyType instance</returns>
        public FreeBusyType GetFreeBusyType()
        {
            return _Status;
        }

        /// <summary>
        /// This method returns the Start time of the corresponding appointment
        /// </summary>
        /// <returns>A Date instance</returns>
        public DateTime GetStartTime()
        {
            return _StartTime;
        }

        /// <summary>
        /// This method returns the End time of the corresponding appointment.
        /// </summary>
        /// <returns>A Date instance</returns>
        public DateTime GetEndTime()
        {
            return _EndTime;
        }

        /// <summary>
        /// This method returns the Subject of the corresponding appointment.
        /// </summary>
        /// <returns></returns>
        public string GetTopic()
        {
            return _Topic;
        }

        /// <summary>
        /// This method returns whether or not the appointment is to be shown.
        /// </summary>
        /// <returns>Always false.</returns>
        public bool ShowAppointment()
        {
            return false;
        }

        /// <summary>
        /// This method returns whether or not the appointment's IsVacation flag is set.
        /// </summary>
        /// <returns>True if the appointment is marked as vacation. False otherwise</returns>
        public bool IsVacation()
        {
            return _IsVacation;
        }

        /// <summary>
        /// This method returns the EntryID of the corresponding appointment.
        /// </summary>
        /// <returns>A string instance</returns>
        public string EntryID()
        {
            return _EntryID;
        }

        /// <summary>
        /// This method returns the StoreID of the folder that contains the appointment.
        /// </summary>
        /// <returns></returns>
        public string StoreID()
        {
            return _StoreID;
        }

        #region IOOMCalendarEntry Members

        public IItem Item
        {
            // Always null, so callers cannot get back to the underlying Outlook item through this
            // interface.
            get { return null; }
        }
        #endregion


        private void initialise(AppointmentItem item, DateTime start, DateTime end)
        {
            _EntryID = item.EntryID;
            // Only the exact category text "Vacation" marks an item as vacation. A null Categories
            // string counts as not vacation.
            initialise(start, end, item.Subject, item.BusyStatus, (item.Categories == null) ? false : item.Categories.Contains("Vacation"));
        }

        private void initialise(DateTime starttime, DateTime endtime,
            string topic, OlBusyStatus status, bool isvacation)
        {
            _StartTime = starttime;
            _EndTime = endtime;
            _Topic = topic;
            // Busy is the fallback, so any status not listed below (olBusy included) stays Busy.
            _Status = FreeBusyType.Busy;
            _IsVacation = isvacation;
            switch (status)
            {
                case OlBusyStatus.olFree:
                    _Status = FreeBusyType.Free;
                    break;
                case OlBusyStatus.olTentative:
                    _Status = FreeBusyType.Tentative;
                    break;
                // Out of office is only reported when the item is also marked as vacation.
                // Otherwise it is reported as Busy.
                case OlBusyStatus.olOutOfOffice:
                    if (isvacation)
                    {
                        _Status = FreeBusyType.OutOfOffice;
                        break;
                    }
                    else
                    {
                        _Status = FreeBusyType.Busy;
                        break;
                    }
            }
        }

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="item">An AppointmentItem instance</param>
        public OOMCalendarEntry(AppointmentItem item)
        {
            initialise(item, item.Start, item.End);
        }

        public OOMCalendarEntry(AppointmentItem item, DateTime start, DateTime end)
        {
            initialise(item, start, end);
        }

        public OOMCalendarEntry(DateTime starttime, DateTime endtime, OlBusyStatus status)
        {
            initialise(starttime, endtime, "<Unknown>", status, false);
        }

        /// <summary>
        /// Column indices must match the tag order built in CreateFromIMessage: 0 entry id, 1
        /// start, 2 end, 3 show-time-as, 4 label, 7 keywords, 8 subject, 11 store entry id, 12
        /// long-term entry id. Start and end arrive in UTC and are stored as local time.
        /// </summary>
        public OOMCalendarEntry(Value[] row)
        {
            _StartTime = ((MapiSysTime)row[1]).Value.ToLocalTime();
            _EndTime = ((MapiSysTime)row[2]).Value.ToLocalTime();
            _Topic = ((MapiString)row[8]).Value;

            // The long-term entry id is preferred. The plain entry id is used when that property
            // came back as an error or as empty text.
            if (row[12] is MapiError)
            {
                _EntryID = ((MapiBinary)row[0]).ToString();
            }
            else
            {
                _EntryID = ((MapiBinary)row[12]).ToString();
            }
            if (String.IsNullOrEmpty(_EntryID))
            {
                _EntryID = ((MapiBinary)row[0]).ToString();
            }
            _StoreID = ((MapiBinary)row[11]).ToString();

            // A label value of 4 marks vacation. A "Vacation" keyword, compared case-sensitively,
            // sets it too, and both sources are OR-ed together.
            if (row[4] is MapiInt32)
            {
                _IsVacation = ((MapiInt32)row[4]).Value == 4;
            }
            else
            {
                _IsVacation = false;
            }
            if (row[7] is MapiUnicodeArray)
            {
                foreach (string label in ((MapiUnicodeArray)row[7]).Value)
                {
                    _IsVacation |= (String.Compare(label, "Vacation", false) == 0);
                }
            }

            // Show-time-as codes 0 to 3 map to free, tentative, busy and out of office. Any other
            // value leaves _Status at its default.
            switch (((MapiInt32)row[3]).Value)
            {
                case 0:
                    _Status = FreeBusyType.Free;
                    break;
                case 1:
                    _Status = FreeBusyType.Tentative;
                    break;
                case 2:
                    _Status = FreeBusyType.Busy;
                    break; 
                case 3:
                    if (_IsVacation)
                    {
                        _Status = FreeBusyType.OutOfOffice;
                    }
                    else
                    {
                        _Status = FreeBusyType.Busy;
                    }
                    break;
            }
        }

        #region ICalendarEntry Members
        public ICalendar Calendar
        {
            get { return _Calendar; }
            set { _Calendar = (OOMCalendar)value; }
        }
        #endregion

        #region Free-Busy data methods
        /// <summary>
        /// Each months element packs a month and a year. The low nibble is the month, and the bits
        /// above it are the year counted from 2000. For example 0x0185 gives 2024-05. Each events
        /// element holds a single pair of 16-bit minute offsets from midnight on the 1st of that
        /// month, so 1440 means the 2nd at 00:00.
        /// </summary>
        internal static void FromFreeBusyData(DateTime calendar_time, MapiInt16Array months, MapiBinaryArray events, OOMCalendar calendar, OlBusyStatus status)
        {
            DateTime? nextstart = null;
            DateTime? nextend = null;
            DateTime start = DateTime.MinValue;
            DateTime end = DateTime.MinValue;

            // Months and events are paired by index, so the two arrays must have the same length.
            Trace.Assert((months.Value.Length == events.Value.Length), "Invalid Free/Busy data");

            for (int i = 0; i < months.Value.Length; i++)
            {
                Int32 month = months.Value[i];
                Byte[] bmonth = BitConverter.GetBytes(month);
                Byte mon = bmonth[0];
                mon &= 0x0F; //highest nibble must always be 0.

                Int16 year = (Int16)(((month & 0xFFF0) >> 4) + 2000);
                start = new DateTime(year, mon, 1);
                end = new DateTime(year, mon, 1);

                Byte[] bevent = (Byte[])events.Value[i];
                UInt16 offsetFrom = BitConverter.ToUInt16(bevent, 0);
                UInt16 offsetTo = BitConverter.ToUInt16(bevent, 2);
                start = start.AddMinutes((double)offsetFrom);
                end = end.AddMinutes((double)offsetTo);

                // Deal with multiple adjacent bookings.
                if (nextend.HasValue && nextend.Value == start)
                {
                    // join events if they are contiguous, i.e., the start time of an event
                    // falls within the end time of a previous event
                    start = nextstart.Value;         
                    nextstart = new DateTime?(start); 
                    nextend = new DateTime?(end);     
                }
                else
                {
                    // else a new run begins, so the run before it is whole: add that
                    if (nextend.HasValue)
                        _addCalendarEntry(nextstart.Value, nextend.Value, calendar_time, calendar, status);
                    nextstart = new DateTime?(start); 
                    nextend = new DateTime?(end);    
                }
            }

            if (nextend.HasValue)
            {
                // The last run is added at the end.
                _addCalendarEntry(start, end, calendar_time, calendar, status);
            }
        }

        private static void _addCalendarEntry(DateTime start, DateTime end, DateTime calendar_time, OOMCalendar calendar, OlBusyStatus status)
        {
            // Offsets are applied to a date with an unspecified kind. ToLocalTime therefore treats
            // it as UTC.
            start = start.ToLocalTime();
            end = end.ToLocalTime();
            // Only an entry covering calendar_time is kept. The start is inclusive and the end
            // exclusive.
            if (start <= calendar_time && end > calendar_time)
                calendar.AddEntry(new OOMCalendarEntry(start, end, status));
        }

        /// <summary>
        /// This variant takes the year directly from the bits above the month nibble, with no 2000
        /// offset. For example (2024 &lt;&lt; 4) | 5 gives 2024-05. Each events element may hold
        /// several 4-byte pairs of unsigned minute offsets, so an offset can reach 65535 minutes
        /// past the 1st.
        /// </summary>
        internal static void FromFreeBusyData(DateTime calendar_time, MapiInt32Array months, MapiBinaryArray events, OOMCalendar calendar, OlBusyStatus status)
        {

            DateTime? nextstart = null;
            DateTime? nextend = null;
            DateTime start = DateTime.MinValue;
            DateTime end = DateTime.MinValue;

            Trace.Assert((months.Value.Length == events.Value.Length), "Invalid Free/Busy data");
            for (int i = 0; i < months.Value.Length; i++)
            {
                Int32 month = months.Value[i];
                Byte[] bmonth = BitConverter.GetBytes(month);
                Byte mon = bmonth[0];
                mon &= 0x0F; //highest nibble must always be 0.

                Int16 year = (Int16)((month & 0xFFF0) >> 4);

                Byte[] bevents = (Byte[])events.Value[i];
                Int32 j = 0;
                // Trailing bytes that do not make up a full 4-byte pair are ignored.
                while (j + 3 < bevents.Length)
                {
                    start = new DateTime(year, mon, 1);
                    end = new DateTime(year, mon, 1);

                    UInt16 offsetFrom = BitConverter.ToUInt16(bevents, j);
                    UInt16 offsetTo = BitConverter.ToUInt16(bevents, j + 2);
                    start = start.AddMinutes((double)offsetFrom);
                    end = end.AddMinutes((double)offsetTo);

                    // Deal with multiple adjacent bookings.
                    if (nextend.HasValue && nextend.Value == start)
                    {
                        // join events if they are contiguous, i.e., the start time of an event
                        // falls within the end time of a previous event
                        start = nextstart.Value;          // retrieve saved start time
                        j += 4;
                        nextstart = new DateTime?(start); // save start time for next event
                        nextend = new DateTime?(end);     // save end time for next event
                    }
                    else
                    {
                        // else a new run begins, so the run before it is whole: add that
                        if (nextend.HasValue)
                            _addCalendarEntry(nextstart.Value, nextend.Value, calendar_time, calendar, status);
                        nextstart = new DateTime?(start); // save start time for next event
                        nextend = new DateTime?(end);     // save end time for next event
                        j += 4;
                    }
                }
            }
            if (nextend.HasValue)
            {
                // The last run is added at the end.
                _addCalendarEntry(start, end, calendar_time, calendar, status);
            }
        }

        #endregion
    }

    /// <summary>
    /// This subclass is derived from OOMCalendarEntry and is there to cover
    /// the recurring meeting scenario.
    /// </summary>
    internal class MAPIRecurringCalendarEntry : OOMCalendarEntry
    {
        /// <summary>
        /// Returns null unless an occurrence of the recurring message covers calendar_time. The
        /// occurrence must not have been removed or moved through the exception data.
        /// </summary>
        public static MAPIRecurringCalendarEntry CreateFromRecurrenceData(IMessage recurringmeeting, DateTime calendar_time)
        {
            // every meeting/appointment has start(s) and end(s).

            MAPIRecurringCalendarEntry entry = null;

            DateTime expectedstarttime;
            DateTime expectedendtime;
            MapiBinary Data = null;
            int offset = 0;

            if(AppointmentIsDueAtTime(recurringmeeting, calendar_time, out expectedstarttime, out expectedendtime, out Data, out offset))
            {
                // if appointment IS find at the specified date, then the recurrence may have been modified.
                if (RecurrenceModified(recurringmeeting) == true)
                {
                    // if ist is modified, then the "Data" variable form
                    // AppointmentIsDueAtTime() is not useful.
                    // This is only if the recurring item WAS found in the first place.

                    // we need to test if our appointment FIRST has been MOVED, meaning the Data block
                    // contains an "exceptions" block that has a record for our appointment.
                    // this exceptions block may also contian a record meaning our appointment has been cancelled.

                    // if our appointment has been cancelled or moved, then do NOT return it.

                    // if our appointment HAS NOT been cancelled or moved,
                    // then we need to get the latest "embedded start/end" time


                        // this method will test if the appointment has been cancelled or moved.
                        if (!AppointmentDeletedOrMovedAway(Data, expectedstarttime, expectedendtime, offset) && expectedstarttime <= calendar_time && calendar_time < expectedendtime)
                        {
                            // now that we know the appopitment has NOT been cancelled or moved,
                            // we can create the instance.
                            entry = CreateFromIMessage(recurringmeeting, expectedstarttime, expectedendtime);
                        }
                }
                else
                {
                    // the occurance has not beel moved or cancelled
                    if (expectedstarttime <= calendar_time && calendar_time < expectedendtime)
                    {
                        entry = CreateFromIMessage(recurringmeeting, expectedstarttime, expectedendtime);
                    }
                }
            }
            return entry;
        }

        /// <summary>
        /// Returns false with both times set to 1601-01-01 when the recurrence type is missing, not
        /// one of daily, weekly, monthly or yearly, or the pattern does not occur at calendar_time.
        /// Data is only set when the pattern properties were read.
        /// </summary>
        private static bool AppointmentIsDueAtTime(IMessage recurringmeeting, DateTime calendar_time, out DateTime expectedstarttime, out DateTime expectedendtime, out MapiBinary Data, out int offset)
        {
            bool result = false;
            expectedstarttime = new DateTime(1601, 01, 01);
            expectedendtime = new DateTime(1601, 01, 01);
            offset = 0;
            Data = null;
            Value[] val;

            Tags[] tags = new Tags[] { MAPINamedPropTags.PR_RECURRENCE_TYPE };
            Error hr = recurringmeeting.GetProps(tags, 0, out val);
            if (hr == Error.NOERROR && val.Length == 1 && val[0] is MapiInt32)
            {
                MAPIRecurrencePatterns.RecurrenceType rtype = (MAPIRecurrencePatterns.RecurrenceType)((MapiInt32)val[0]).Value;
                tags = new Tags[] { MAPINamedPropTags.PR_RECURRENCE_PATTERN, MAPINamedPropTags.PR_START, MAPINamedPropTags.PR_END, MAPINamedPropTags.PR_RECURRENCE_START, MAPINamedPropTags.PR_RECURRENCE_END };
                hr = recurringmeeting.GetProps(tags, 0, out val);
                if (hr == Error.NOERROR && val.Length == 5 && val[0] is MapiBinary)
                {
                    // Indices follow the tag order above: 0 pattern, 1 start, 2 end, 3 recurrence
                    // start, 4 recurrence end.
                    DateTime rs = ((MapiSysTime)val[3]).Value.ToLocalTime();
                    DateTime re = ((MapiSysTime)val[4]).Value.ToLocalTime();
                    DateTime s = ((MapiSysTime)val[1]).Value.ToLocalTime();
                    DateTime e = ((MapiSysTime)val[2]).Value.ToLocalTime();

                    MAPIRecurrencePatterns.MAPIBaseRecurrencePattern bp = null;

                    Data = (MapiBinary)val[0];

                    switch (rtype)
                    {
                        case MAPIRecurrencePatterns.RecurrenceType.rtNone:
                            result = false;
                            break;

                        case MAPIRecurrencePatterns.RecurrenceType.rtDaily:
                            bp = MAPIRecurrencePatterns.MAPIDailyRecurrencePattern.CreateFromRecurrenceData(recurringmeeting, Data, s, e, rs, re);
                            break;

                        case MAPIRecurrencePatterns.RecurrenceType.rtWeekly:
                            bp = MAPIRecurrencePatterns.MAPIWeeklyRecurrencePattern.CreateFromRecurrenceData(recurringmeeting, Data, s, e, rs, re);
                            break;

                        case MAPIRecurrencePatterns.RecurrenceType.rtMonthly:
                            bp = MAPIRecurrencePatterns.MAPIMonthlyRecurrencePattern.CreateFromRecurrenceData(recurringmeeting, Data, s, e, rs, re);
                            break;

                        case MAPIRecurrencePatterns.RecurrenceType.rtYearly:
                            bp = MAPIRecurrencePatterns.MAPIYearlyRecurrencePattern.CreateFromRecurrenceData(recurringmeeting, Data, s, e, rs, re);
                            break;
                        default:
                            result = false;
                            break;
                    }

                    // Now we have an instance of a MAPI recurrence pattern, and we can ask it if the recurring
                    // appointment is due.

                    if (bp != null && bp.OccursAt(calendar_time))
                    {
                        result = true;
                        offset = bp.ExceptionsOffset;
                        // The occurrence times reuse the series' time of day on calendar_time's
                        // date.
                        expectedstarttime = calendar_time.Date + s.TimeOfDay;
                        // An end time of exactly midnight is taken as 23:59:59 on the same day.
                        // Without this the end would equal the start of the day and precede the
                        // start time.
                        TimeSpan endTime = e.TimeOfDay.Equals(TimeSpan.Zero) ? new TimeSpan(23, 59, 59) : e.TimeOfDay;
                        expectedendtime = (calendar_time.Date + endTime);
                    }
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Seconds and sub-second ticks are dropped so that minute-based stored times compare equal
        /// to computed ones.
        /// </summary>
        private static DateTime RoundToMinutes(DateTime time_to_round)
        {
            return new DateTime(time_to_round.Year, time_to_round.Month, time_to_round.Day, time_to_round.Hour, time_to_round.Minute, 0);
        }
        /// <summary>
        /// When the unmodified flag is missing or not a boolean, the recurrence is treated as
        /// unmodified.
        /// </summary>
        private static bool RecurrenceModified(IMessage recurringmeeting)
        {
            bool result = false;
            Value[] val;

            Tags[] tags = new Tags[] { MAPINamedPropTags.PR_RECURRENCE_UNMODIFIED };
            Error hr = recurringmeeting.GetProps(tags, 0, out val);
            if (hr == Error.NOERROR && val.Length == 1 && val[0] is MapiBoolean)
            {
                result = !((MapiBoolean)val[0]).Value;
            }
            return result;
        }
        /// <summary>
        /// Reads the exception data starting at offset. Each date is a 32-bit minute count from
        /// 1601-01-01, so 1440 is 1601-01-02. A match on the first list is by calendar date only.
        /// An exception record whose start and end both match to the minute clears the flag again.
        /// </summary>
        private static bool AppointmentDeletedOrMovedAway(MapiBinary Data, DateTime StartDateTime, DateTime EndDateTime, int offset)
        {
            bool deleted_moved = false;

            // An empty first list means nothing was removed or moved, and the rest of the data is
            // not read.
            short exceptionscount = BitConverter.ToInt16(Data.Value, offset);

            if (exceptionscount == 0)
            {
                 return false;
            }
           
            int i;
            // get the list of dates where the appointment has been moved away
            for (i = 0; i < exceptionscount; i++)
            {
                // The offset is advanced before each read, so the first date is read 4 bytes past
                // the count.
                offset += 4;
                int dateminutes = BitConverter.ToInt32(Data.Value, offset);

                DateTime date = new DateTime(1601, 1, 1);
                date = date.AddMinutes((double)dateminutes);
                date = date.Date;

                DateTime sentDate = StartDateTime.Date;
                if (sentDate == date)
                {
                    deleted_moved = true;
                }
            }

            offset += 4;
            exceptionscount = BitConverter.ToInt16(Data.Value, offset);
            if (exceptionscount == 0)
            {
                return deleted_moved;
            }

            // now skip the list of deleted dates - we don't need them for this routine.
            offset += exceptionscount * 4;

            // Skip the item-specific data that follows the list of dates.
            offset += 28;

            // now get the list of exceptions.
            exceptionscount = BitConverter.ToInt16(Data.Value, offset);
            if (exceptionscount == 0)
            {
                return deleted_moved;
            }
            offset -= 2;

            // and get the embedded start and end date times for the recurring appointment
            // possibly modified earlier.
            i = 0;
            StartEndRecord rec = new StartEndRecord();
            for (i = 0; i < exceptionscount; i++)
            {
                offset += 4;
                rec.StartTime = BitConverter.ToInt32(Data.Value, offset);

                DateTime st = new DateTime(1601, 1, 1);
                st = st.AddMinutes(rec.StartTime); 


                offset += 4;
                rec.EndTime = BitConverter.ToInt32(Data.Value, offset);
                DateTime en = new DateTime(1601, 1, 1);
                en = en.AddMinutes(rec.EndTime); 


                // we got them - so now test whether they contain the reference appointment.
                StartDateTime = RoundToMinutes(StartDateTime);
                st = RoundToMinutes(st);
                EndDateTime = RoundToMinutes(EndDateTime);
                en = RoundToMinutes(en);
                if (StartDateTime == st && EndDateTime == en)
                {
                    deleted_moved = false;
                }
            }

            return deleted_moved;
        }

        /// <summary>
        /// The tag order here defines the row indices used by the row constructor. There are 13
        /// tags to match CalendarColumnCount. The start and end are overwritten with this
        /// occurrence's times, converted to UTC because the constructor converts them back to local
        /// time.
        /// </summary>
        public static MAPIRecurringCalendarEntry CreateFromIMessage(IMessage recurringmeeting, DateTime StartDate, DateTime EndDate)
        {
            Value[] row;
          
            Tags[] tags = new Tags[] { MAPINamedPropTags.PR_ENTRYID,
                MAPINamedPropTags.PR_START, 
                MAPINamedPropTags.PR_END, 
                MAPINamedPropTags.PR_SHOW_TIME_AS,
                MAPINamedPropTags.PR_LABEL,
                MAPINamedPropTags.PR_ALL_DAY,
                MAPINamedPropTags.PR_IS_RECURRING, 
                MAPINamedPropTags.PR_KEYWORDS, 
                MAPINamedPropTags.PR_SUBJECT,
                MAPINamedPropTags.PR_RECURRENCE_START,
                MAPINamedPropTags.PR_RECURRENCE_END,
                MAPINamedPropTags.PR_STORE_ENTRYID,
                MAPINamedPropTags.PR_LONGTERM_ENTRYID_FROM_TABLE };
            // The returned error code is not checked.
            recurringmeeting.GetProps(tags, 0, out row);
             
            ((MapiSysTime)row[1]).Value = StartDate.ToUniversalTime();
            ((MapiSysTime)row[2]).Value = EndDate.ToUniversalTime();
            return new MAPIRecurringCalendarEntry(row);
        }

        protected MAPIRecurringCalendarEntry(Value[] row)
            : base(row)
        {
        }
    }

    /// <summary>
    /// This class is a mere container class that stores a number of instances of OOMCalendarEntries.
    /// </summary>
    public class OOMCalendar : IOOMCalendar
    {
        /// <summary>
        /// Entries keep insertion order, and duplicates are allowed.
        /// </summary>
        private List<OOMCalendarEntry> _Entries = new List<OOMCalendarEntry>();
        private string _email;
        private string _CalendarEntryID;
        private string _StoreEntryID;

        public OOMCalendar(string email, string calendar_entryid, string store_entryid)
        {
            _email = email;
            _CalendarEntryID = calendar_entryid;
            _StoreEntryID = store_entryid;
        }

        #region ICalendar Members

        /// <summary>
        /// This method returns ith calendar entry contained in this calendar, or null if the index is invalid.
        /// </summary>
        /// <param name="i">The index of the requested calendar entry</param>
        /// <returns>An instance of an ICalendarEntry or null</returns>
        public ICalendarEntry GetEntry(int i)
        {
            // Out-of-range indices return null instead of throwing.
            if (i < 0 || i >= _Entries.Count)
                return null;

            return _Entries[i];
        }

        /// <summary>
        /// This method returns the count of ICalendarEntries that are contained in this
        /// calendar instance
        /// </summary>
        /// <returns>Integer</returns>
        public int GetEntryCount()
        {
            return _Entries.Count;
        }

        /// <summary>
        /// This method returns the email address of the owner of the calendar.
        /// </summary>
        /// <returns>A string instance (email address)</returns>
        public string GetEmailAddress()
        {
            return _email;
        }

        /// <summary>
        /// This method returns the EntryID of the folder that contains the calendar
        /// </summary>
        /// <returns></returns>
        public string GetCalendarEntryID()
        {
            return _CalendarEntryID;
        }

        /// <summary>
        /// This method returns the StoreID of the folder that contains the calendar
        /// </summary>
        /// <returns></returns>
        public string GetStoreEntryID()
        {
            return _StoreEntryID;
        }
        #endregion

        public void AddEntry(OOMCalendarEntry entry)
        {
            // Sets the entry's back reference before storing it, so every stored entry points to
            // this calendar.
            entry.Calendar = this;
            _Entries.Add(entry);
        }
    }
}
