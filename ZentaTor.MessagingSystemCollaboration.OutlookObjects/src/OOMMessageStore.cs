using System;
using MAPI33;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    /// <summary>
    /// This class represents the Outlook Object Model's corresponding
    /// MessageStore. We need this because several of the classes
    /// defined in this assembly require this COM reference and can't
    /// obtain it as through-going COM objects outside the LDD3 
    /// support client.
    /// </summary>
    internal class OOMMessageStore : IDisposable
    {
        /// <summary>
        /// Owns both COM wrappers. Dispose releases the store and then the folder, and neither may
        /// be used afterwards.
        /// </summary>
        private IMsgStore _MessageStore;
        public IMsgStore MessageStore
        {
            get { return _MessageStore; }
        }
        private IMAPIFolder _Folder;
        public IMAPIFolder Folder
        {
            get { return _Folder; }
        }
        private string _Name;
        public string Name
        {
            get { return _Name; }
        }
        /// <summary>
        /// The instance takes ownership of messageStore and folder, and both must be non-null for
        /// Dispose to succeed.
        /// </summary>
        public OOMMessageStore(IMsgStore messageStore,
            IMAPIFolder folder, string name)
        {
            _MessageStore = messageStore;
            _Folder = folder;
            _Name = name;
        }
        #region IDisposable Members

        public void Dispose()
        {
            _MessageStore.Dispose();
            _Folder.Dispose();
        }

        #endregion
    }
}
