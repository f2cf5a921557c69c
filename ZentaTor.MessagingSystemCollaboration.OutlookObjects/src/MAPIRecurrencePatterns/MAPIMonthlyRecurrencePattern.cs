/*
 * Models a monthly recurrence that falls either on a fixed day number or on the nth occurrence of
 * a weekday set, decoded from a recurrence blob by CreateFromRecurrenceData. OccursAt applies the
 * base range and time window, then requires the months elapsed since the first start to be a
 * multiple of the interval, and then tests the day in the chosen mode.
 */
using System;
using C33 = MAPI33.MapiTypes;
using JM33 = MAPI33;
using A33 = MAPI33;
using MAPI33;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects.MAPIRecurrencePatterns
{
    internal class MAPIMonthlyRecurrencePattern : MAPIBaseRecurrencePattern
    {
        internal enum MonthlyRecurrenceType
        {

            nthDay = 0,

            nthTypeOfDay = 1

        }

        private long _Interval;				// AP_Period
        // interval options are one, two, three, four, six, and twelve
        private DaysOfWeek _OccursOn;      // AP_DayOfMonth

        private uint _DayOfMonth;				// AP_CountOfDay
        private MonthlyRecurrenceType _RecurrenceType;// AP_RecurType


        public override bool OccursAt(DateTime DateTimeToCheck)
        {

            bool bOccursAt = false;
            if (base.OccursAt(DateTimeToCheck))
            {
                // Counts calendar months and ignores the day: a start of 2020-11-15 and a check on
                // 2021-02-01 give 12 + (2 - 11) = 3.
                int monthsdiff = (DateTimeToCheck.Year - this.AppointmentStartTime.Year) * 12 + (DateTimeToCheck.Month - this.AppointmentStartTime.Month);
                if (monthsdiff == 0 || (monthsdiff % _Interval) == 0)
                {
                    switch (this._RecurrenceType)
                    {
                        case MonthlyRecurrenceType.nthDay:
                            // A day number past the month's end is clamped to its last day, so day
                            // 31 matches April 30 and February 28 or 29.
                            bOccursAt = DateTimeToCheck.Day == (Math.Min((long)_DayOfMonth, (long)DateTime.DaysInMonth(DateTimeToCheck.Year, DateTimeToCheck.Month)));
                            break;
                        case MonthlyRecurrenceType.nthTypeOfDay:
                            // In this mode _DayOfMonth holds the instance, 1 to 4 or 5 for the
                            // last; any other value makes GetNthOccuranceOfDayInMonth throw.
                            DateTime occursAt = GetNthOccuranceOfDayInMonth(_DayOfMonth, _OccursOn, DateTimeToCheck.Year, DateTimeToCheck.Month);
                            bOccursAt = occursAt.Date == DateTimeToCheck.Date;
                            break;

                        default: break;
                    }
                }
            }
            return bOccursAt;
        }
        public static MAPIMonthlyRecurrencePattern CreateFromRecurrenceData(JM33.IMessage appointment, C33.MapiBinary recurrencedata, DateTime FirstStart, DateTime FirstEnd, DateTime RecurrenceStart, DateTime RecurrenceEnd)
        {

            // Reads three 32-bit fields from the blob: the period at byte 14, the day pattern at
            // 22 and the recurrence type at 26.
            uint ulPeriod = BitConverter.ToUInt32(recurrencedata.Value, 14);
            uint ulDayPattern = BitConverter.ToUInt32(recurrencedata.Value, 22);
            uint ulRecurType = BitConverter.ToUInt32(recurrencedata.Value, 26);


            int exceptionsOffset = 0x26;
            uint countofday = 0;
            DaysOfWeek occurson = (DaysOfWeek)0;
            MonthlyRecurrenceType rectype = MonthlyRecurrenceType.nthDay;

            // A type at or above 0x2021 selects fixed-day mode, with the pattern as the day
            // number. Otherwise the pattern is a weekday mask, the type field is the instance, and
            // the exceptions offset grows by 4 to 0x2A.
            if (ulRecurType >= 0x2021)
            {
                countofday = ulDayPattern;
                rectype = MonthlyRecurrenceType.nthDay;
            }
            else
            {
                occurson = (DaysOfWeek)ulDayPattern;
                exceptionsOffset += 4;
                countofday = ulRecurType;
                rectype = MonthlyRecurrenceType.nthTypeOfDay;
            }
            // The period is passed unchanged as the month interval; OccursAt divides the month
            // count by it.
            return new MAPIMonthlyRecurrencePattern(FirstStart, FirstEnd, RecurrenceEnd, exceptionsOffset, (long)ulPeriod, occurson, countofday, rectype);

        }

        public MAPIMonthlyRecurrencePattern(DateTime AppointmentStartTime, DateTime AppointmentEndTime, DateTime lastDay, int exceptionsOffset, long interval, DaysOfWeek occursOn, uint dayOfMonth, MonthlyRecurrenceType recurrenceType)
            : base(AppointmentStartTime, AppointmentEndTime, lastDay, RecurrenceType.rtMonthly, exceptionsOffset)
        {
            _Interval = interval;
            _OccursOn = occursOn;
            _DayOfMonth = dayOfMonth;
            _RecurrenceType = recurrenceType;

        }
    }
}
