/*
 * Growable list of calendars looked up by position or by email address.
 */
using System;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using System.Collections.Generic;

namespace ZentaTor.MessagingSystemCollaboration.CommonClasses
{
	/// <summary>
	/// Summary description for CalendarCollection.
	/// </summary>
	public class CalendarCollection : ICalendarCollection
	{
    private List<ICalendar> _Calendars = new List<ICalendar>();

    public ICalendar GetCalendar(String email)
    {
      // Returns the first calendar whose address equals the email exactly, case included, or null
      // if none does.
      return _Calendars.Find(delegate(ICalendar calendar) 
      {
        return (calendar.GetEmailAddress() == email);
      });
    }
    public ICalendar GetCalendar(Int32 i)
    {
      // An index outside 0 to count minus one throws.
      return _Calendars[i];
    }

    public Int32 GetCalendarCount()
    {
      return _Calendars.Count;
    }

    public void Add(ICalendar calendar)
    {
      _Calendars.Add(calendar);
    }
	}
}
