/*
 * Holds the shared timing of a recurring appointment (first start and end, last day, recurrence
 * kind and an exceptions offset chosen by subclasses) and supplies helpers that subclasses combine
 * in their own OccursAt overrides. DateTimeToDaysOfWeek maps a System.DayOfWeek to one bit of the
 * DaysOfWeek flag set, and GetNthOccuranceOfDayInMonth walks a month day by day to find the nth
 * date matching any bit of a mask. The base OccursAt checks only the inclusive date range and the
 * time-of-day window; subclasses call it first and then apply their own pattern test.
 */
using System;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;


namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects.MAPIRecurrencePatterns
{
    internal abstract class MAPIBaseRecurrencePattern
    {
        /// <summary>
        /// One bit per day with Sunday lowest, so masks can combine days; for example Monday plus
        /// Friday is 0x02 | 0x20 = 0x22.
        /// </summary>
        [Flags]
        internal enum DaysOfWeek
        {
            OccursSunday = 0x00000001,
            OccursMonday = 0x00000002,
            OccursTuesday = 0x00000004,
            OccursWednesday = 0x00000008,
            OccursThursday = 0x00000010,
            OccursFriday = 0x00000020,
            OccursSaturday = 0x00000040
        }
        private RecurrenceType _RecurrenceType;
        /// <summary>
        /// The date is passed by ref but only read; each defined weekday maps to its own single
        /// bit.
        /// </summary>
        internal static DaysOfWeek DateTimeToDaysOfWeek(ref DateTime DateTimeToCheck)
        {
            DaysOfWeek DayOfWeek = DaysOfWeek.OccursSunday;

            switch (DateTimeToCheck.DayOfWeek)
            {
                case System.DayOfWeek.Sunday:
                    DayOfWeek = DaysOfWeek.OccursSunday;
                    break;
                case System.DayOfWeek.Monday:
                    DayOfWeek = DaysOfWeek.OccursMonday;
                    break;
                case System.DayOfWeek.Tuesday:
                    DayOfWeek = DaysOfWeek.OccursTuesday;
                    break;
                case System.DayOfWeek.Wednesday:
                    DayOfWeek = DaysOfWeek.OccursWednesday;
                    break;
                case System.DayOfWeek.Thursday:
                    DayOfWeek = DaysOfWeek.OccursThursday;
                    break;
                case System.DayOfWeek.Friday:
                    DayOfWeek = DaysOfWeek.OccursFriday;
                    break;
                case System.DayOfWeek.Saturday:
                    DayOfWeek = DaysOfWeek.OccursSaturday;
                    break;
                default:
                    DayOfWeek = DaysOfWeek.OccursSunday;
                    break;
            }

            return (DayOfWeek);
        }
        /// <summary>
        /// Instances 1 to 4 count forward from the 1st, numbering every day that matches any bit of
        /// the mask; 5 means the last matching day, found by walking back from the month's end; any
        /// other instance throws. Example: instance 2 with a Tuesday mask in a month whose 1st is a
        /// Tuesday gives the 8th.
        /// </summary>
        internal DateTime GetNthOccuranceOfDayInMonth(uint instance, DaysOfWeek daysOfWeek, int year, int month)
        {
            DateTime calTmp = new DateTime(year, month, 1);
            uint ulOccurance = 1;
            bool fDone = false;

            switch (instance)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                    do
                    {
                        if ((DateTimeToDaysOfWeek(ref calTmp) & daysOfWeek) != 0)
                        {
                            fDone = instance == ulOccurance;
                            ulOccurance++;
                        }
                        if (!fDone)
                        {
                            calTmp = calTmp.AddDays(1);
                        }
                    } while (!fDone);
                    break;

                case 5:
                    // Moves to the last day of the month, for example adding 29 days to the 1st of
                    // a 30-day month.
                    calTmp = calTmp.AddDays(DateTime.DaysInMonth(year, month) - 1);
                    do
                    {
                        if ((DateTimeToDaysOfWeek(ref calTmp) & daysOfWeek) != 0)
                        {
                            fDone = true;
                        }
                        else
                        {
                            calTmp = calTmp.AddDays(-1);
                        }
                    } while (!fDone);
                    break;

                default:
                    throw new MessagingSystemCollaborationException("invalid instance - <1 or >5");

            }

            return (calTmp);
        }
        public virtual bool OccursAt(DateTime DateTimeToCheck)
        {
            // Last occurance is at end of last event
            TimeSpan LastOccurance = (!AppointmentEndTime.TimeOfDay.Equals(TimeSpan.Zero)) ? AppointmentEndTime.TimeOfDay : new TimeSpan(23, 59, 59);

            // Both the date range and the time window are inclusive; a 09:00 to 10:00 appointment
            // matches 09:30 and 10:00 on any day in range but not 10:01.
            bool bIsInRange = DateTimeToCheck.Date >= AppointmentStartTime.Date && DateTimeToCheck.Date <= LastDay.Date;
            bool bIsOccurance = DateTimeToCheck.TimeOfDay >= AppointmentStartTime.TimeOfDay && DateTimeToCheck.TimeOfDay <= LastOccurance;

            return (bIsInRange && bIsOccurance);
        }

        protected MAPIBaseRecurrencePattern(DateTime AppointmentStartTime, DateTime AppointmentEndTime, DateTime lastDay, RecurrenceType recurrencetype, int exceptionsOffset)
        {
            _RecurrenceType = recurrencetype;
            _AppointmentEndTime = AppointmentEndTime;
            _AppointmentStartTime = AppointmentStartTime;
            _ExceptionsOffset = exceptionsOffset;
            _LastDay = lastDay;
        }
        private DateTime _AppointmentStartTime;
        private DateTime _AppointmentEndTime;
        private DateTime _LastDay;
        /// <summary>
        /// Only stored here; the subclass factories set it to 0x26, or 0x2A when the blob carries
        /// an extra four-byte field.
        /// </summary>
        private int _ExceptionsOffset;

        public DateTime AppointmentStartTime
        {
            get
            {
                return _AppointmentStartTime;
            }

        }
        public DateTime AppointmentEndTime
        {
            get
            {
                return _AppointmentEndTime;
            }
        }
        public RecurrenceType RecurrenceType
        {
            get
            {
                return _RecurrenceType;
            }
        }
        public int ExceptionsOffset
        {
            get
            {
                return _ExceptionsOffset;
            }
        }
        public DateTime LastDay
        {
            get
            {
                return _LastDay;
            }
        }
    }

}
