/*
 * Holds one contact's name, organization, e-mail and telephone fields, taken from a positional
 * array of MAPI property values. Both constructors hand an array to PopulateFromValues, which maps
 * fixed indices 0 to 11 onto the fields. One constructor takes a row the caller already fetched
 * and also returns an entry ID; the other fetches the properties itself from a MAPI object.
 */
using System;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using Microsoft.Office.Interop.Outlook;
using MAPI33;
using MAPI33.MapiTypes;
using System.Runtime.InteropServices;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    /// <summary>
    /// This class encapsulates the contact information for and Outlook Contact.
    /// </summary>
    [ComVisibleAttribute(true), GuidAttribute("6B2DA814-B5BA-43ac-ACBC-9B9E24F349BE")]
    public class OOMContactData : IOOMContactData
    {
        private IItem _Item = null;
        private string _FirstName = null;
        private string _LastName = null;
        private string _BusinessTelephoneNumber = null;
        private string _BusinessTelephoneNumber2 = null;
        private string _Mobile = null;
        private string _HomeTelephoneNumber = null;
        private string _HomeTelephoneNumber2 = null;
        private string _OtherTelephoneNumber = null;
        private string _PrimaryTelephoneNumber = null;
        private string _Organization = null;
        private string _Email = null;

        public IItem Item { get { return _Item; } }
        public string FirstName { get { return _FirstName; } }
        public string LastName { get { return _LastName; } }
        public string BusinessTelephoneNumber { get { return _BusinessTelephoneNumber; } }
        public string BusinessTelephoneNumber2 { get { return _BusinessTelephoneNumber2; } }
        public string HomeTelephoneNumber { get { return _HomeTelephoneNumber; } }
        public string HomeTelephoneNumber2 { get { return _HomeTelephoneNumber2; } }
        public string OtherTelephoneNumber { get { return _OtherTelephoneNumber; } }
        public string PrimaryTelephoneNumber { get { return _PrimaryTelephoneNumber; } }
        public string Organization { get { return _Organization; } }
        public string Email { get { return _Email; } }
        public string Mobile { get { return _Mobile; } }

        public override string ToString()
        {
            // Joins six of the fields with semicolons and leaves the other phone numbers out;
            // empty fields keep their separators, so a contact with only an organization gives
            // ";;;;Org;".
            return _FirstName + ";" + _LastName + ";" + _BusinessTelephoneNumber + ";" + _Mobile + ";" + _Organization + ";" + _Email;
        }

        private String _ExtractValue(Value value)
        {
            string result = value.ToString();
            // The text is upper-cased before the comparison, so any casing of NOTFOUND becomes an
            // empty string; all other text is returned unchanged.
            if (result.ToUpper() == "NOTFOUND") { return ""; }
            return result;
        }

        internal OOMContactData(Value[] tags, ref string entry_id, IItem item)
        {
            _Item = item;
            // The entry ID comes from index 12 when that slot holds a binary value and from index
            // 13 otherwise, and is written back to the caller through entry_id.
            if (tags[12] is MapiBinary)

            {
                entry_id = _ExtractValue(tags[12]);
            }
            else
            {
                entry_id = _ExtractValue(tags[13]);
            }
            PopulateFromValues(tags);
        }

        internal OOMContactData(IMAPIProp mapi_obj, Tags email_tag_for_current_storage, IItem item)
        {
            // This order fixes the indices PopulateFromValues reads, so a tag that is added or
            // moved needs a matching change there; the caller's e-mail tag lands at index 3.
            Tags[] contacttags = new Tags[]
                {
                    MAPINamedPropTags.PR_GIVEN_NAME,
                    MAPINamedPropTags.PR_SURNAME,
                    MAPINamedPropTags.PR_COMPANY_NAME,
                    email_tag_for_current_storage,
                    MAPINamedPropTags.PR_DISPLAY_NAME,
                    MAPINamedPropTags.PR_MOBILE_TELEPHONE_NUMBER,
                    MAPINamedPropTags.PR_OFFICE_TELEPHONE_NUMBER, // PR_BUSINESS_TELEPHONE_NUMBER
                    MAPINamedPropTags.PR_OFFICE2_TELEPHONE_NUMBER, // PR_BUSINESS2_TELEPHONE_NUMBER
                    MAPINamedPropTags.PR_HOME_TELEPHONE_NUMBER,
                    MAPINamedPropTags.PR_HOME2_TELEPHONE_NUMBER,
                    MAPINamedPropTags.PR_OTHER_TELEPHONE_NUMBER,
                    MAPINamedPropTags.PR_PRIMARY_TELEPHONE_NUMBER
                };

            Value[] contactrow;
            // The Unicode flag asks for string properties to be returned as Unicode.
            mapi_obj.GetProps(contacttags, IMAPIProp.FLAGS.Unicode, out contactrow);
            _Item = item;
            PopulateFromValues(contactrow);
        }

        private void PopulateFromValues(Value[] values)
        {
            _FirstName = _ExtractValue(values[0]);
            _LastName = _ExtractValue(values[1]);
            _Organization = _ExtractValue(values[2]);
            _Email = _ExtractValue(values[3]);
            // The display name at index 4 replaces the first name only when both the given name
            // and the surname are empty, which includes both being not found.
            if (_FirstName == "" && _LastName == "")
            {
                _FirstName = _ExtractValue(values[4]);
            }
            _Mobile = _ExtractValue(values[5]);
            _BusinessTelephoneNumber = _ExtractValue(values[6]);
            _BusinessTelephoneNumber2 = _ExtractValue(values[7]);
            _HomeTelephoneNumber = _ExtractValue(values[8]);
            _HomeTelephoneNumber2 = _ExtractValue(values[9]);
            _OtherTelephoneNumber = _ExtractValue(values[10]);
            _PrimaryTelephoneNumber = _ExtractValue(values[11]);
        }
    }
}
