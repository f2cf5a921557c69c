using System;
using C33 = MAPI33.MapiTypes;
using JM33 = MAPI33;

using A33 = MAPI33;
using MAPI33;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects.MAPIRecurrencePatterns
{
    /// <summary>
    /// Weekly pattern on one or more flagged days, repeating every _Interval weeks counted from the
    /// first start.
    /// </summary>
    internal class MAPIWeeklyRecurrencePattern : MAPIBaseRecurrencePattern
    {
        private DaysOfWeek _OccursOn; // flag enum of sunday - monday
        private uint _Interval; //one = every ms,two= every second ms,three = every third ms..
        public override bool OccursAt(DateTime DateTimeToCheck)
        {
            bool bOccursAt = base.OccursAt(DateTimeToCheck);
            if (bOccursAt)
            {
                DaysOfWeek dayofweek = DateTimeToDaysOfWeek(ref DateTimeToCheck);
                // The day passes when its bit is set in _OccursOn.
                if ((_OccursOn & dayofweek) == dayofweek)
                {
                    TimeSpan tmspan = (DateTimeToCheck.Date.AddDays(-(int)DateTimeToCheck.DayOfWeek) - AppointmentStartTime.Date.AddDays(-(int)AppointmentStartTime.DayOfWeek));

                    int remainder = 0;
                    // we dont care about the remainder, as long as the week count is divisible by Interval

                    long weekvalue = Math.DivRem(tmspan.Days, 7, out remainder);
                    // The week count is whole calendar weeks (starting sunday) from the week of the
                    // start date.
                    bOccursAt = weekvalue == 0 || weekvalue % _Interval == 0;


                }
                else
                {
                    bOccursAt = false;
                }
            }

            return bOccursAt;
        }
        public static MAPIWeeklyRecurrencePattern CreateFromRecurrenceData(JM33.IMessage appointment, C33.MapiBinary recurrencedata, DateTime FirstStart, DateTime FirstEnd, DateTime RecurrenceStart, DateTime RecurrenceEnd)
        {
            uint ulPeriod = BitConverter.ToUInt32(recurrencedata.Value, 14);
            // Only the low byte at offset 22 is read, and that byte holds all seven day bits.
            DaysOfWeek occurson = (DaysOfWeek)recurrencedata.Value[22];
            return new MAPIWeeklyRecurrencePattern(FirstStart, FirstEnd, RecurrenceEnd, 0x26, ulPeriod, occurson);
        }
        public MAPIWeeklyRecurrencePattern(DateTime AppointmentStartTime, DateTime AppointmentEndTime, DateTime lastDay, int exceptionsOffset, uint interval, DaysOfWeek occursOn)
            : base(AppointmentStartTime, AppointmentEndTime, lastDay, RecurrenceType.rtWeekly, exceptionsOffset)
        {
            _OccursOn = occursOn;
            _Interval = interval;
        }
    }
}
