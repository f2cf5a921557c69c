/*
 * Wraps one contact document and reads its name, phone, company and email texts into fields when
 * it is constructed, then serves them through read-only properties. The constructor stores the
 * item and the document and then calls _Update, which fetches each item by name. _Update also
 * derives the business phone and the email address. How the email is built depends on whether the
 * owning item has a folder. ToString joins the name, email and business phone for display.
 */
using System;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using Domino;

namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    public class LOMContactData : ILOMContactData
    {
        private LOMItem _Item;

        private NotesDocument _Doc;
        private string _FirstName;
        private string _LastName;
        private string _MobilePhoneNumber;
        private string _BusinessPhoneNumber;
        private string _CompanyName;
        private string _EmailAddress;


        /// <summary>
        /// Absent items become an empty string so the contact fields are never null, except the
        /// email address.
        /// </summary>
        private string _GetItemText(NotesItem item)
        {
            if (item != null)
                return ((IItem2)item).Text;
            else
                return String.Empty;
        }
        
        /// <summary>
        /// Reads every field once at construction; later changes to the document are not picked up.
        /// </summary>
        private void _Update()
        {
            _FirstName = _GetItemText(((IDocument)_Doc).GetFirstItem("FirstName"));
            _LastName = _GetItemText(((IDocument)_Doc).GetFirstItem("LastName"));
            _MobilePhoneNumber = _GetItemText(((IDocument)_Doc).GetFirstItem("CellPhoneNumber"));
            _BusinessPhoneNumber = _GetItemText(((IDocument)_Doc).GetFirstItem("OfficePhoneNumber"));
            _CompanyName = _GetItemText(((IDocument)_Doc).GetFirstItem("CompanyName"));

            // OfficePhoneNumber wins; PhoneNumber is used only when the office number is missing
            // or empty.
            if (String.IsNullOrEmpty(_BusinessPhoneNumber) == true)
            {
                NotesItem phone_number_item = ((IDocument)_Doc).GetFirstItem("PhoneNumber");
                if (phone_number_item != null)
                    _BusinessPhoneNumber = ((IItem2)phone_number_item).Text;
            }

            NotesItem mail_item = ((IDocument)_Doc).GetFirstItem("MailAddress");
            NotesItem inet_item = ((IDocument)_Doc).GetFirstItem("InternetAddress");
            NotesItem mail_domain = ((IDocument)_Doc).GetFirstItem("MailDomain");
            NotesItem full_name = ((IDocument)_Doc).GetFirstItem("FullName");

            // Inside a folder the address is built from MailAddress and MailDomain, e.g. "jdoe"
            // and "Corp" give "jdoe@Corp"; without a folder only InternetAddress is read. When no
            // branch matches, the email stays null.
            if (_Item.Folder != null)
            {
                // Each item is null-checked before its Text is read, and empty text counts as
                // missing, so this first branch needs both MailAddress and MailDomain to be
                // non-empty.
                if ((mail_item != null) && (mail_domain != null) &&
                    !String.IsNullOrEmpty(((IItem2)mail_item).Text) && !String.IsNullOrEmpty(((IItem2)mail_domain).Text))
                {
                    _EmailAddress = ((IItem2)mail_item).Text + "@" + ((IItem2)mail_domain).Text;
                }
                else if (mail_item != null && !String.IsNullOrEmpty(((IItem2)mail_item).Text))
                {
                    // MailAddress is used as it is when no domain is present, e.g. "jdoe" stays
                    // "jdoe".
                    _EmailAddress = ((IItem2)mail_item).Text;
                }
                else if (mail_domain != null && !String.IsNullOrEmpty(((IItem2)mail_domain).Text) &&
                    full_name != null && !String.IsNullOrEmpty(((IItem2)full_name).Text))
                {
                    // FullName stands in only when MailAddress is missing or empty, e.g. "John
                    // Doe" and "Corp" give "John Doe@Corp".
                    _EmailAddress = ((IItem2)full_name).Text + "@" + ((IItem2)mail_domain).Text;
                }
            }
            else
            {
                if (inet_item != null && !String.IsNullOrEmpty(((IItem2)inet_item).Text))
                {
                    _EmailAddress = ((IItem2)inet_item).Text;
                }
            }

        }


        public IItem Item
        {
            get 
            {
                return _Item;
            }
        }

        public override string ToString()
        {
            // A null email or name adds nothing to the string, e.g. a contact with no email gives
            // "Ann Lee ; phone: 555".
            return _FirstName + " " + _LastName + " " + _EmailAddress + "; phone: " + _BusinessPhoneNumber;
        }

        public LOMContactData(LOMItem lotus_item, NotesDocument doc)
        {
            // Both fields must be set before _Update runs, because it reads _Doc and checks
            // _Item.Folder, and a null item throws there.
            _Item = lotus_item;
            _Doc = doc;
            _Update();
        }

        #region ILOMContactData Members

        public string FirstName { get { return _FirstName; } }
        public string LastName { get { return _LastName; } }
        public string BusinessTelephoneNumber { get { return _BusinessPhoneNumber; } }
        public string Mobile { get { return _MobilePhoneNumber; } }
        public string Organization { get { return _CompanyName; } }
        /// <summary>
        /// Unlike the other properties, this can be null when none of the email branches in _Update
        /// matched.
        /// </summary>
        public string Email { get { return _EmailAddress; } }
        
        #endregion
    }
}
