using System;

namespace ZentaTor.MessagingSystemCollaboration.CommonInterfaces
{
    public enum ContentDataSource
    {
        enLotus = 0,
        enOutlook = 1
    }

    public enum FolderUpdateInfo
    {
        NoModification,
        ITEMS,
        UpdatingFlag,
        DeletedFolder,
        InternalError
    }

    /// <summary>
    /// Lotus code uses the upper-case names and Outlook code the lower-case ones; names on one
    /// line are the same value. A folder whose items are loaded is a contacts folder (Outlook loads
    /// items only for GENERIC); the Outlook GAL root is ADDRESSBOOK; a Lotus server root, like a
    /// store root, holds only subfolders.
    /// </summary>
    public enum FolderType
    {
        others_folder = 0,
        contacts_folder = 1, GENERIC = 1, Contacts = 1, USBER = 1,
        root_items_folder = 2, ADDRESS_BOOK = 2,
        dummy_root = 3, ADDRESSBOOK = 3
    }

    public enum ItemType
    {
        unknown_item = 0,
        contact_item = 1, Contact = 1, CONTACT = 1, CONTACT_PERSON = 1,
        distribution_list_item = 2, DISTRIBUTION_LIST = 2,
        appointment_item = 3, CALENDAR_ENTRY = 3
    }

    /// <summary>
    /// The value is also the index of the Lotus view column built for it (LOMSort), and 0 is the
    /// default Outlook sort field, so first name must be 0.
    /// </summary>
    public enum FilterItemType
    {
        firstName = 0, FIRST_NAME = 0,
        lastName = 1, LAST_NAME = 1,
        businessTelephoneNumber = 2, PHONE_NUMBER = 2,
        mobileTelephoneNumber = 3, MOBILE_NUMBER = 3,
        companyName = 4, ORGANIZATION = 4,
        email = 5, EMAIL = 5
    }

    /// <summary>
    /// Same numbers as the MAPI show-time-as codes that OOMCalendarEntry maps from.
    /// </summary>
    public enum FreeBusyType
    {
        Free = 0,
        Tentative = 1,
        Busy = 2, BUSY = 2,
        OutOfOffice = 3
    }

    public delegate void FolderUpdatedEventHandler(IFolder folder, FolderUpdateInfo update_info);
    public delegate void PageUpdatedEventHandler(IFolder folder, int updated_page);
    public delegate void CalendarUpdatedEventHandler(ICalendarCollection calendars);

    /// <summary>
    /// Implemented by the host to hear of folder and page updates.
    /// </summary>
    public interface IUpdatedEvent
    {
        void Updated(IFolder folder, int page);
    }

    /// <summary>
    /// Implemented by the host to receive mined calendars.
    /// </summary>
    public interface ICalendarEvent
    {
        void Updated(ICalendarCollection calendars);
    }

    public interface IItemData
    {
        IItem Item { get; }
    }

    public interface IContactData : IItemData
    {
        string FirstName { get; }
        string LastName { get; }
        string BusinessTelephoneNumber { get; }
        string Mobile { get; }
        string Organization { get; }
        string Email { get; }
    }

    public interface IItem
    {
        IFolder Folder { get; }
        IItemData ItemData { get; }
        ItemType ItemType { get; }
        void Edit();
    }

    public interface ISort
    {
        void SetSort(FilterItemType field, bool descending);
        FilterItemType SortField { get; }
        bool Descending { get; }
    }

    public interface IItemCollection
    {
        void BeginRead();
        void EndRead();
        ISort Sort { get; }
        void AddNewContactItem();
        int PageItemCount { get; }
        void Remove(IItem item);
        int CurrentPage { get; set; }
        int TotalPageCount { get; }
        int TotalItemCount { get; }
        IItem this[int index] { get; }
    }

    public interface IFilterItem
    {
        string FieldName { get; }
        string SearchArgument { get; set; }
    }

    public interface IFolderFilter
    {
        IFilterItem CreateFilterItem(FilterItemType filter_item_type);
        int Count { get; }
        void Add(IFilterItem filter_item);
        void Remove(IFilterItem filter_item);
        void Clear();
        IFilterItem this[int index] { get; }
        IFilterItem this[FilterItemType by_field] { get; }
    }

    public interface IFolderCollection
    {
        void BeginRead();
        void EndRead();
        void AddNew();
        int Count { get; }
        void Remove(IFolder folder);
        IFolder this[int index] { get; }
        IFolder this[string name] { get; }
    }

    public interface IFolder
    {
        string FolderId { get; }
        string FolderFullPath { get; }
        string Name { get; }
        uint Access { get; }
        FolderType FolderType { get; }
        IFolder ParentFolder { get; }
        IItemCollection Items { get; }
        IFolderCollection Folders { get; }
        IFolderFilter SimpleFilter { get; set; }
        IItemCollection AdvancedSearch(IFolderFilter advanced_filter);
        void PopulateFirstSubLevel();
    }

    public interface ICalendarEntry : IItemData
    {
        FreeBusyType GetFreeBusyType();
        DateTime GetStartTime();
        DateTime GetEndTime();
        string GetTopic();
        bool ShowAppointment();
        ICalendar Calendar { get; set; }
    }

    public interface ICalendar
    {
        ICalendarEntry GetEntry(int i);
        int GetEntryCount();
        string GetEmailAddress();
    }

    public interface ICalendarCollection
    {
        ICalendar GetCalendar(string email);
        ICalendar GetCalendar(int i);
        int GetCalendarCount();
    }

    public interface IContentManager
    {
        void Connect(ContentDataSource data_source, params string[] parameters);
        void Disconnect();
        int ItemsPerPage { get; set; }
        event FolderUpdatedEventHandler RootFolderUpdated;
        IFolderCollection RootFolders { get; }
        IFolderFilter CreateNewAdvancedFilter();
        IFolderFilter CreateNewSimpleFilter();
        bool IsRunning();
        IUpdatedEvent FolderUpdated { get; set; }
        IUpdatedEvent PageUpdated { get; set; }
        ICalendarEvent CalendarEvent { get; set; }
        IItemData CurrentUser { get; }
        void MineCalendar(string[] emails, int poll_time_seconds, int look_ahead_time_seconds, params object[] parameters);
        void StopMining();
        IItemCollection GetContactsByKeyword(string keyword, string[] search_locations);
        IItemData GetContactDataByPhoneNumber(string phone_number, string[] search_locations);
        bool SendEmail(string recipient, string subject, string body);
        bool TryShowCalendarEntry(ICalendarEntry entry);
    }
}
