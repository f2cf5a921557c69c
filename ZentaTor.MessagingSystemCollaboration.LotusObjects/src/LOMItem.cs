/*
 * Wraps one Notes document as an item of a folder. One constructor makes a contact item whose data
 * is a LOMContactData over the document. The other makes a calendar-entry item whose data is a
 * LOMCalendarEntry read from the same document.
 */
using System;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using Domino;
using ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;

namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    [System.Runtime.InteropServices.Guid("89DC41F2-B26D-4fb3-8DA1-8B8D684D4EF8")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class LOMItem: ItemBase, IItem
    {
        private NotesDocument _Doc;

        public LOMItem(NotesDocument notes_document, ItemType item_type, IFolder folder, DispatcherBase dispatcher) :
            base(folder, dispatcher)
        {
            _ItemType = item_type;
            _Doc = notes_document;
            _ItemData = new LOMContactData(this, notes_document);
        }
        
        public LOMItem(NotesDocument notes_document, IFolder folder, DispatcherBase dispatcher, string email_address) :
            base(folder, dispatcher)
        {
            _ItemType = ItemType.CALENDAR_ENTRY;
            _Doc = notes_document;
            // _Doc must be assigned before this line, because LOMCalendarEntry reads the subject
            // and times through this item's Document property.
            _ItemData = new LOMCalendarEntry(this);
        }

        public NotesDocument Document { get { return _Doc; } }
    }
}
