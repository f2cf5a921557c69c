/*
 * Models a daily recurrence either as every weekday or as every N days, built from a recurrence
 * blob by CreateFromRecurrenceData. OccursAt first applies the base class range and time window,
 * then tests the day: weekday mode rejects Saturday and Sunday, and N-day mode accepts dates whose
 * whole-day distance from the first start is a multiple of the interval.
 */
using System;
using C33 = MAPI33.MapiTypes;
using JM33 = MAPI33;

using A33 = MAPI33;
using MAPI33;

using ZentaTor.MessagingSystemCollaboration.CommonClasses;
namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects.MAPIRecurrencePatterns
{
    internal class MAPIDailyRecurrencePattern : MAPIBaseRecurrencePattern
    {
        internal enum DailyRecurrenceType
        {
            weekdays = 0,
            ndays = 1
        }

        private DailyRecurrenceType _DailyRecurrenceType;
        private long _Interval;




        public override bool OccursAt(DateTime DateTimeToCheck)
        {
            bool bOccursAt = false;
            if (base.OccursAt(DateTimeToCheck))
            {
                switch (_DailyRecurrenceType)
                {
                    case DailyRecurrenceType.ndays:
                        TimeSpan tmSpan = DateTimeToCheck - AppointmentStartTime;
                        // Example: with a Monday 09:00 start and interval 3, a Thursday 09:30
                        // check gives a span of 3 days 30 minutes; Days is 3 and 3 % 3 is 0, so it
                        // matches. Days truncates, which is sound because the base check already
                        // keeps the time at or after the start time.
                        bOccursAt = (tmSpan.Days == 0) || (tmSpan.Days % _Interval) == 0;
                        break;
                    case DailyRecurrenceType.weekdays:
                        switch (DateTimeToCheck.DayOfWeek)
                        {
                            case System.DayOfWeek.Sunday:
                                bOccursAt = false;
                                break;
                            case System.DayOfWeek.Saturday:
                                bOccursAt = false;
                                break;
                            default:
                                bOccursAt = true;
                                break;
                        }
                        break;
                    default:
                        throw new MessagingSystemCollaborationException("Invalid daily recurrence type!");

                }
            }
            return bOccursAt;
        }
        public static MAPIDailyRecurrencePattern CreateFromRecurrenceData(JM33.IMessage appointment, C33.MapiBinary recurrencedata, DateTime FirstStart, DateTime FirstEnd, DateTime RecurrenceStart, DateTime RecurrenceEnd)
        {
            MAPIDailyRecurrencePattern oMAPIPattern = null;


            // Reads the 32-bit period at byte 14. A value of 1 selects weekday mode; any other
            // value is taken as minutes and divided by 1440 into whole days, dropping the
            // remainder, so 2880 gives an interval of 2 days.
            uint interval = BitConverter.ToUInt32(recurrencedata.Value, 14);
            if (interval == 1)
            {
                // Both daily forms pass 0x26 as the exceptions offset.
                oMAPIPattern = new MAPIDailyRecurrencePattern(FirstStart, FirstEnd, RecurrenceEnd, 0x26);

            }
            else
            {

                long minutes = 0;
                long days = Math.DivRem((long)interval, 1440, out minutes);
                oMAPIPattern = new MAPIDailyRecurrencePattern(FirstStart, FirstEnd, RecurrenceEnd, 0x22, days);
            }

            return oMAPIPattern;

        }


        public MAPIDailyRecurrencePattern(DateTime AppointmentStartTime, DateTime AppointmentEndTime, DateTime lastDay, int exceptionsOffset, long interval)
            : base(AppointmentStartTime, AppointmentEndTime, lastDay, RecurrenceType.rtDaily, exceptionsOffset)
        {
            _DailyRecurrenceType = DailyRecurrenceType.ndays;
            _Interval = interval;
        }

        public MAPIDailyRecurrencePattern(DateTime AppointmentStartTime, DateTime AppointmentEndTime, DateTime lastDay, int exceptionsOffset)
            : base(AppointmentStartTime, AppointmentEndTime, lastDay, RecurrenceType.rtDaily, exceptionsOffset)
        {
            _DailyRecurrenceType = DailyRecurrenceType.weekdays;
            _Interval = 1;     // guarantees any calculation is a positive value
        }
    }
}
