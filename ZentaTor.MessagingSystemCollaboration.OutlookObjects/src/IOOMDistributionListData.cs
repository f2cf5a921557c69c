/*
 * Declares a COM-visible distribution list contract that builds on IItemData and adds only a
 * read-only Name string.
 */
using System;
using System.Runtime.InteropServices;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using ZentaTor.MessagingSystemCollaboration.OutlookObjects;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    [Guid("E7FFDC20-0AEF-4b8d-8366-08713D7D27EB"), ComVisible(true)]
    public interface IOOMDistributionListData : IItemData
    {
        string Name { get; }
    }
}
