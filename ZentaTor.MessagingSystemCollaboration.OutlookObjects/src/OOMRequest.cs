/*
 * Holds one queued operation against the Outlook objects: a request kind plus either a folder with
 * a page number or a single item, exposed read-only once built.
 */
namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    #region OOMRequest

    /// <summary>
    /// Queued work item; folder requests carry a folder and page, item requests only an item,
    /// leaving the other fields null or zero.
    /// </summary>
    internal class OOMRequest : ZentaTor.ThreadingClassLibrary.IRunnable
    {
        #region RequestType Enumeration

        /// <summary>
        /// Nothing ties a kind to a constructor, so a Refresh could be built with an item and no
        /// folder.
        /// </summary>
        public enum RequestType
        {
            Refresh,
            DeleteFolder,
            DeleteItem,
            AddNewContactItem,
            ModifyItem,
            AddNewFolder
        }

        #endregion  // RequestType enuemration
        #region Private Data Members

        private RequestType _RequestType;
        private OOMFolder _Folder;
        private OOMItem _Item;
        /// <summary>
        /// Not validated here, so negative or out-of-range page numbers pass through unchanged.
        /// </summary>
        private int _PageNo;

        #endregion   // Private Data Members
        #region Public Properties

        /// <summary>
        /// Getters only; no field changes after construction.
        /// </summary>
        public int PageNumber { get { return _PageNo; } }
        public RequestType Request { get { return _RequestType; } }
        public OOMFolder Folder { get { return _Folder; } }
        public OOMItem Item { get { return _Item; } }

        #endregion  // Public Properties
        #region Constructors

        public OOMRequest(RequestType request_type, OOMFolder folder, int page_no)
        {
            _Folder = folder;
            _RequestType = request_type;
            _PageNo = page_no;
        }

        public OOMRequest(RequestType request_type, OOMItem item)
        {
            _RequestType = request_type;
            _Item = item;
        }

        #endregion  // Constructors
    }
    #endregion  // OOMRequest
}
