using System;
using C33 = MAPI33.MapiTypes;
using JM33 = MAPI33;


using A33 = MAPI33;


using ZentaTor.MessagingSystemCollaboration.OutlookObjects.MAPIRecurrencePatterns;
using MAPI33;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects.MAPIRecurrencePatterns
{
    /// <summary>
    /// Yearly pattern in one fixed month, either on a day number or on the nth weekday of that
    /// month.
    /// </summary>
    internal class MAPIYearlyRecurrencePattern : MAPIBaseRecurrencePattern
    {
        internal enum YearlyRecurrenceType
        {
            nthDayOfMonth = 0,
            // on the 3rd of every 3rd month,
            // par is month, interval is the day pattern, ie 3rd.
            nthTypeOfDayOfMonth = 1
            // the 3rd thursday of the 3rd month.
            // par is month, interval is week, occurs on is the day
        }
        private int _Month;			// AP_YearMonth
        private long _Interval;			// AP_Period, in months: 12 is every year, 24 every second year
        private DaysOfWeek _OccursOn;		// AP_DayOfMonth
        private uint _DayOfMonth;			// AP_CountOfDay
        private YearlyRecurrenceType _RecurrenceType;// AP_RecurType

        public override bool OccursAt(DateTime DateTimeToCheck)
        {
            bool bOccursAt = false;
            int monthsdiff = (DateTimeToCheck.Year - this.AppointmentStartTime.Year) * 12;
            if (base.OccursAt(DateTimeToCheck) && _Month == DateTimeToCheck.Month && (monthsdiff == 0 || (monthsdiff % _Interval) == 0))
            {
                switch (_RecurrenceType)
                {
                    case YearlyRecurrenceType.nthDayOfMonth:
                        // There is no clamping here, so a day past the end of the month never
                        // matches.
                        bOccursAt = DateTimeToCheck.Day == (long)_DayOfMonth;
                        break;
                    case YearlyRecurrenceType.nthTypeOfDayOfMonth:
                        DaysOfWeek dayofweek = DateTimeToDaysOfWeek(ref DateTimeToCheck);
                        DateTime occursAt = GetNthOccuranceOfDayInMonth(_DayOfMonth, _OccursOn, DateTimeToCheck.Year, DateTimeToCheck.Month);
                        bOccursAt = occursAt.Date == DateTimeToCheck.Date;

                        break;

                    default: break;
                }
            }

            return bOccursAt;
        }
        public static MAPIYearlyRecurrencePattern CreateFromRecurrenceData(JM33.IMessage appointment, C33.MapiBinary recurrencedata, DateTime FirstStart, DateTime FirstEnd, DateTime RecurrenceStart, DateTime RecurrenceEnd)
        {
            // This value is a count of minutes from January 1 and is turned into a month number
            // below.
            int month = BitConverter.ToInt32(recurrencedata.Value, 10);
            uint ulPeriod = BitConverter.ToUInt32(recurrencedata.Value, 14);
            //ulDayPattern can be day of month 1 -> 31
            //or a flag value of days for occureson that will work in conjunction with ulCountofDay.
            uint ulDayPattern = BitConverter.ToUInt32(recurrencedata.Value, 22);
            uint ulRecurType = BitConverter.ToUInt32(recurrencedata.Value, 26);


            // For example, 44640 minutes is 31 days, which gives February 1. In a leap year, any
            // result past January moves forward one day.
            DateTime Start = new DateTime(RecurrenceStart.Year, 1, 1); //should start from the first realistic date in the recurrence's year
            Start = Start.AddMinutes(month); // add onto january 1, the amount of minutes(ms) since january 1
            if (DateTime.IsLeapYear(Start.Year) && Start.Month > 1)
                Start = Start.AddDays(1);

            //known problem with outlook, minute counter isn't leap year sensitive.
            //ive not covered it anywhere else because appts can start any month.
            //recurrences will always start january 1.

            month = Start.Month;

            DaysOfWeek occurson = (DaysOfWeek)0;
            YearlyRecurrenceType rectype;
            MAPIYearlyRecurrencePattern oMAPIPattern = null;
            int extraoffset = 0x26;
            // The same form test as the monthly pattern. In the weekday form, the value at offset
            // 26 becomes the instance count, from 1 to 5.
            if (ulRecurType >= 0x2021)
            {
                rectype = YearlyRecurrenceType.nthDayOfMonth;
                oMAPIPattern = new MAPIYearlyRecurrencePattern(FirstStart, FirstEnd, RecurrenceEnd, month, ulDayPattern, rectype, extraoffset);
            }
            else
            {
                rectype=YearlyRecurrenceType.nthTypeOfDayOfMonth;
                occurson = (DaysOfWeek)ulDayPattern;
                extraoffset += 4;
                oMAPIPattern = new MAPIYearlyRecurrencePattern(FirstStart, FirstEnd, RecurrenceEnd, month, ulRecurType, occurson, rectype, extraoffset);
            }

            oMAPIPattern._Interval = ulPeriod;
            return oMAPIPattern;
        }

        /// <summary>
        /// Day-number form. Day flags are cleared because only _DayOfMonth is used.
        /// </summary>
        public MAPIYearlyRecurrencePattern(DateTime AppointmentStartTime, DateTime AppointmentEndTime, DateTime lastDay, int month, uint dayOfMonth, YearlyRecurrenceType recurrenceType,int offset)
            : base(AppointmentStartTime, AppointmentEndTime, lastDay, RecurrenceType.rtYearly,offset)
        {
            _Month = month;
            _OccursOn = (DaysOfWeek)0;
            _DayOfMonth = dayOfMonth;
            _RecurrenceType = recurrenceType;
        }

        public MAPIYearlyRecurrencePattern(DateTime AppointmentStartTime, DateTime AppointmentEndTime, DateTime lastDay, int month, uint CountOfDay, DaysOfWeek occursOn, YearlyRecurrenceType recurrenceType,int offset)
            : base(AppointmentStartTime, AppointmentEndTime, lastDay, RecurrenceType.rtYearly, offset)
        {
            _Month = month;
            _OccursOn = occursOn;
            _DayOfMonth = CountOfDay;
            _RecurrenceType = recurrenceType;
        }
    }
}
