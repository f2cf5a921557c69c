// Plain stand-in for the Outlook object model (a host program; not served), written from the
// callers in ZentaTor.MessagingSystemCollaboration.OutlookObjects: the objects the application
// hands out (Views.cs implements them). Collections are 1-based. Besides the callers' members,
// tests and hosts use ContactItem's names, Recipient.Name and MailItem.To to play the user.
using System;
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ItemEvents_10_CloseEventHandler(ref bool Cancel);

    public interface NameSpace
    {
        Recipient CurrentUser { get; }
        MAPIFolder GetFolderFromID(string entry_id, string store_id);

        /// <summary>
        /// A null store id looks in every store.
        /// </summary>
        object GetItemFromID(string entry_id, string store_id);
        Recipient CreateRecipient(string name);
        MAPIFolder GetSharedDefaultFolder(Recipient recipient, OlDefaultFolders folder_type);
    }

    public interface Recipient
    {
        string Name { get; }
        AddressEntry AddressEntry { get; }
        bool Resolve();
    }

    public interface Recipients { Recipient Add(string name); }

    public interface AddressEntry
    {
        OlObjectClass Class { get; }
        string ID { get; }
        object MAPIOBJECT { get; }
    }

    public interface MAPIFolder
    {
        object MAPIOBJECT { get; }
        Items Items { get; }
    }

    public interface Items : IEnumerable
    {
        int Count { get; }
        object this[object index] { get; }
        object Add(OlItemType item_type);
    }

    public interface ItemEvents_10_Event { event ItemEvents_10_CloseEventHandler Close; }

    public interface ContactItem : ItemEvents_10_Event
    {
        string FirstName { get; set; }
        string LastName { get; set; }
        OlObjectClass Class { get; }
        string EntryID { get; }
        object MAPIOBJECT { get; }
        _Inspector GetInspector { get; }
        void Display(bool modal);
    }

    public interface DistListItem : ItemEvents_10_Event
    {
        OlObjectClass Class { get; }
        string EntryID { get; }
        string DLName { get; }
        _Inspector GetInspector { get; }
        void Display(bool modal);
    }

    public interface _Inspector { void Activate(); }

    public interface Explorers
    {
        int Count { get; }
    }

    public interface Inspectors
    {
        int Count { get; }
    }

    public interface MailItem
    {
        OlBodyFormat BodyFormat { get; set; }
        string Body { get; set; }
        string Subject { get; set; }
        string To { get; }
        Recipients Recipients { get; }
        void Send();
    }

    public interface Search
    {
        string Tag { get; }
        Results Results { get; }
    }

    public interface Results
    {
        int Count { get; }
        object this[object index] { get; }
    }

    public interface AppointmentItem
    {
        string EntryID { get; }
        string Subject { get; }
        OlBusyStatus BusyStatus { get; }
        string Categories { get; }
        DateTime Start { get; }
        DateTime End { get; }
        bool IsRecurring { get; }
        OlRecurrenceState RecurrenceState { get; }
        RecurrencePattern GetRecurrencePattern();
        void Display(bool modal);
    }

    public interface RecurrencePattern
    {
        DateTime PatternStartDate { get; }
        DateTime PatternEndDate { get; }
        DateTime StartTime { get; }
        DateTime EndTime { get; }
        OlRecurrenceType RecurrenceType { get; }
        int Interval { get; }
        int DayOfWeekMask { get; }
        int DayOfMonth { get; }
        int MonthOfYear { get; }
        int Instance { get; }
        Exceptions Exceptions { get; }
        AppointmentItem GetOccurrence(DateTime start_date);
    }

    public interface Exceptions : IEnumerable { }

    public interface Exception
    {
        DateTime OriginalDate { get; }
        bool Deleted { get; }
        AppointmentItem AppointmentItem { get; }
    }

    /// <summary>
    /// Enum members count from 0 here, unlike Outlook, where olAddressEntry is 8, olAppointment 26,
    /// olContact 40 and olDistributionList 69, so only compare them by name.
    /// </summary>
    public enum OlObjectClass { olAddressEntry, olAppointment, olContact, olDistributionList }
    public enum OlInspectorClose { olSave, olDiscard }
    /// <summary>
    /// In Outlook olContactItem is 2; in this stub it is 1.
    /// </summary>
    public enum OlItemType { olMailItem, olContactItem }
    public enum OlBusyStatus { olFree, olTentative, olBusy, olOutOfOffice }
    public enum OlBodyFormat { olFormatPlain }
    public enum OlDefaultFolders { olFolderCalendar }
    public enum OlRecurrenceType { olRecursDaily, olRecursWeekly, olRecursMonthly, olRecursMonthNth, olRecursYearly, olRecursYearNth }
    public enum OlRecurrenceState { olApptMaster }
}
