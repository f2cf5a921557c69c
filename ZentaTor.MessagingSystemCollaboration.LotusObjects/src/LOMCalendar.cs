/*
 * Calendar data for one email address, kept as an ordered list of entries. Each LOMCalendarEntry
 * reads its subject, start time and end time from the Notes document of a LOMItem when it is
 * constructed. Every entry reports itself as busy and as not shown. AddEntry links each entry back
 * to the calendar that holds it.
 */
using System;
using System.Collections.Generic;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using Domino;
using ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses;


namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    public class LOMCalendar : ICalendar
    {
        private string _email;
        private List<LOMCalendarEntry> _Entries = new List<LOMCalendarEntry>();

        public ICalendarEntry GetEntry(int i)
        {
            // An index outside the list returns null instead of throwing. For example, with 3
            // entries, GetEntry(3) and GetEntry(-1) both give null.
            if ( i<0 || i>= _Entries.Count )
                return null;
            return _Entries[i];
        }

        public int GetEntryCount()
        {
            return _Entries.Count;
        }

        public string GetEmailAddress()
        {
            return _email;
        }

        public LOMCalendar(string email)
        {
            _email = email;
        }

        public void AddEntry( LOMCalendarEntry entry )
        {
            // The back-reference is set before the entry is stored, so the entry's Calendar
            // property already returns this calendar.
            entry.Calendar = this;
            _Entries.Add(entry );
        }
    }

    public class LOMCalendarEntry : ICalendarEntry
    {
        private DateTime _StartTime;
        private DateTime _EndTime;
        private string _Topic;
        private LOMItem _Item;
        private LOMCalendar _Calendar;
        
        /// <summary>
        /// The result is fixed and does not depend on the document's content.
        /// </summary>
        public FreeBusyType GetFreeBusyType()
        {
            return FreeBusyType.BUSY;
        }

        public DateTime GetStartTime()
        {
            return _StartTime;
        }

        public DateTime GetEndTime()
        {
            return _EndTime;
        }

        public string GetTopic()
        {
            return _Topic;
        }


        public bool ShowAppointment()
        {
            return false;
        }

        public IItem Item { get { return _Item; } }

        public LOMCalendarEntry( LOMItem item )
        {
            _Item = item;
            _Topic = ((IItem2)((IDocument)item.Document).GetFirstItem( "Subject" )).Text;
            // DateTime.Parse runs on the item's text with the current culture. Text it cannot
            // parse throws out of the constructor, so no entry is built.
            _StartTime = DateTime.Parse(((IItem2)((IDocument)item.Document).GetFirstItem( "StartTime" )).Text);
            _EndTime = DateTime.Parse(((IItem2)((IDocument)item.Document).GetFirstItem( "EndTime" )).Text);
        }

        #region ICalendarEntry Members


        public ICalendar Calendar
        {
            get
            {
                return _Calendar;
            }
            set
            {
                // A calendar that is not a LOMCalendar throws InvalidCastException here. Null
                // passes through and clears the link.
                _Calendar = (LOMCalendar)value;
            }
        }

        #endregion
    }
}
