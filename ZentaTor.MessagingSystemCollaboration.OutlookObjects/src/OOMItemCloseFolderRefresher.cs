/*
 * Ties an Outlook item's Close event to a folder page. When the item closes, it raises
 * DoFolderRefresherFired with itself, so the listener can read Folder and Page and refresh that
 * page.
 */
using System;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    using OutlookObj = Microsoft.Office.Interop.Outlook;

    #region OOMItemCloseFolderRefresher

    internal partial class OOMItemCloseFolderRefresher: IDisposable
    {
        internal OOMFolder Folder;
        internal int Page;
        internal OutlookObj.ItemEvents_10_Event Item;
        
        internal event FolderRefresherFired DoFolderRefresherFired;

        internal OOMItemCloseFolderRefresher(OOMFolder folder, int page, OutlookObj.ItemEvents_10_Event item)
        {
            Folder = folder;
            Page = page;
            Item = item;
            // Subscribes at once; Dispose is the only place that removes the handler.
            Item.Close += ItemCloseEventHandler;
        }

        /// <summary>
        /// Stops watching the item; the refresher does not fire afterwards.
        /// </summary>
        public void Dispose()
        {
            Item.Close -= ItemCloseEventHandler;
        }

        internal void ItemCloseEventHandler(ref bool Cancel) 
        {
            // Raised without a null check, so a handler must be attached before the item can
            // close.
            DoFolderRefresherFired(this);
        }
    }

    #endregion  // OOMItemCloseFolderRefresher
}
