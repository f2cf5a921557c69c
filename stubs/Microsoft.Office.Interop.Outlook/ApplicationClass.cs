// Plain stand-in for the Outlook object model (a host program; not served), written from the
// callers in 006_ZentaTorMessagingSystemCollabora (OutlookDispatcher,
// AdvancedSearchCallback).
//
// Design: the application is the only class the callers construct; the other names are
// interfaces that thin views over the MAPI33 stand-in's in-memory world will implement, so that
// GetItemFromID, GetFolderFromID and MAPIOBJECT reach the same objects by hex entry id. Display
// will record what was shown (a test hook raises Close), sent mail will go to an outbox, and
// AdvancedSearch will raise AdvancedSearchComplete before it returns. Until then every member
// throws NotImplementedException.
using System;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ApplicationEvents_10_AdvancedSearchCompleteEventHandler(Search SearchObject);
    public delegate void ApplicationEvents_10_AdvancedSearchStoppedEventHandler(Search SearchObject);

    public class ApplicationClass
    {
        public event ApplicationEvents_10_AdvancedSearchCompleteEventHandler AdvancedSearchComplete;
        public event ApplicationEvents_10_AdvancedSearchStoppedEventHandler AdvancedSearchStopped;

        public NameSpace Session
        {
            get { throw new NotImplementedException(); }
        }

        public Explorers Explorers
        {
            get { throw new NotImplementedException(); }
        }

        public Inspectors Inspectors
        {
            get { throw new NotImplementedException(); }
        }

        public NameSpace GetNamespace(string type)
        {
            throw new NotImplementedException();
        }

        public object CreateItem(OlItemType item_type)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// scope is "'\\Store\Folder'"; filter is a DASL condition such as
        /// "urn:schemas:contacts:sn LIKE '%ann%' OR ...".
        /// </summary>
        public Search AdvancedSearch(string scope, string filter, bool search_subfolders, string tag)
        {
            throw new NotImplementedException();
        }
    }
}
