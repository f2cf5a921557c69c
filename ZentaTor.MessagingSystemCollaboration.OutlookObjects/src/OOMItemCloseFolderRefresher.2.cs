/*
 * Defines the callback signature that receives the OOMItemCloseFolderRefresher instance that fired
 * it.
 */
using ZentaTor.MessagingSystemCollaboration;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using Microsoft.Office.Interop.Outlook;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    internal delegate void FolderRefresherFired(OOMItemCloseFolderRefresher refresher);
}
