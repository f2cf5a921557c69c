/*
 * Declares a COM-visible contact contract that merges IContactData and IItemData and adds five
 * read-only telephone number strings.
 */
using System;
using System.Runtime.InteropServices;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using Microsoft.Office.Interop.Outlook;


namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    /// <summary>
    /// The fixed Guid is the interface's COM identity, so COM clients bound to this value stop
    /// resolving it if it changes.
    /// </summary>
    [Guid("AE1BF21E-ED7E-40a1-9AEE-2956A7509E0C"), ComVisible(true)]
    public interface IOOMContactData : IContactData, IItemData
    {
        string BusinessTelephoneNumber2 { get; }
        string HomeTelephoneNumber { get; }
        string HomeTelephoneNumber2 { get; }
        string OtherTelephoneNumber { get; }
        string PrimaryTelephoneNumber { get; }
    }
}
