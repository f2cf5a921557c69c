// Plain stand-in for Lotus Notes/Domino (a host program; not served), written from the callers in
// 005_ZentaTorMessagingSystemCollabora (LotusAccessor).
//
// Design: the session is the only class the callers construct. It will open databases held in
// memory (documents are item-name to text maps), loaded from a data file; Search and CreateView
// will select documents with a small Notes formula evaluator, and views sort them by their one
// sorted column. Until then every member throws NotImplementedException.
using System;

namespace Domino
{
    public class NotesSession
    {
        public void Initialize(string password)
        {
            throw new NotImplementedException();
        }

        public NotesName UserNameObject
        {
            get { throw new NotImplementedException(); }
        }

        public NotesDatabase GetDatabase(string server, string file_name, bool create_on_fail)
        {
            throw new NotImplementedException();
        }

        public NotesDbDirectory GetDbDirectory(string server)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// An object[] of NotesDatabase, as the callers cast it.
        /// </summary>
        public object AddressBooks
        {
            get { throw new NotImplementedException(); }
        }
    }
}
