// Plain stand-in for Lotus Notes/Domino (a host program; not served) holding its data in memory,
// written from the callers in ZentaTor.MessagingSystemCollaboration.LotusObjects (LotusAccessor).
//
// Initialize reads the data file named by the environment variable ZENTATOR_DOMINO_DATA (the
// format is shown in DominoData.xml beside this file) and checks the password against the file's
// Notes ID. Each session loads its own copy, so a deleted document is gone for that session only.
// AddressBooks lists the address books of the servers this session has reached.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Domino
{
    public class NotesSession
    {
        internal const int E_FAIL = unchecked((int)0x80004005);

        private readonly List<Database> _Databases = new List<Database>();
        private readonly HashSet<string> _ServersReached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _User;

        public void Initialize(string password)
        {
            string path = Environment.GetEnvironmentVariable("ZENTATOR_DOMINO_DATA");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new COMException("Notes error: no Notes data; set ZENTATOR_DOMINO_DATA to a data file", E_FAIL);

            XElement root = XDocument.Load(path).Root;
            XElement id = root.Element("Id");
            if (id == null || ((string)id.Attribute("Password") ?? "") != (password ?? ""))
                throw new COMException("Notes error: Wrong Password. (Passwords are case sensitive)", E_FAIL);
            _User = (string)id.Attribute("User");

            foreach (XElement server in root.Elements("Server"))
                foreach (XElement db in server.Elements("Database"))
                    _Databases.Add(new Database((string)server.Attribute("Name") ?? "", db));
        }

        public NotesName UserNameObject
        {
            get { return new Name(_User); }
        }

        public NotesDatabase GetDatabase(string server, string file_name, bool create_on_fail)
        {
            return GetDbDirectory(server).OpenDatabase(file_name, false);
        }

        public NotesDbDirectory GetDbDirectory(string server)
        {
            _ServersReached.Add(server ?? "");
            return new DbDirectory(this, server ?? "");
        }

        /// <summary>
        /// An object[] of NotesDatabase, as the callers cast it.
        /// </summary>
        public object AddressBooks
        {
            get { return _Databases.Where(d => d.IsAddressBook && _ServersReached.Contains(d.Server)).ToArray<object>(); }
        }

        private class Name : NotesName
        {
            public Name(string canonical) { Canonical = canonical; }
            public string Canonical { get; private set; }
        }

        private class DbDirectory : NotesDbDirectory
        {
            private readonly NotesSession _Session;
            private readonly string _Server;

            public DbDirectory(NotesSession session, string server) { _Session = session; _Server = server; }

            public NotesDatabase OpenDatabase(string file_name, bool failover)
            {
                Database db = _Session._Databases.FirstOrDefault(d =>
                    string.Equals(d.Server, _Server, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(d.FileName, file_name, StringComparison.OrdinalIgnoreCase));
                if (db == null)
                    throw new COMException("Notes error: File does not exist (" + _Server + "!!" + file_name + ")", E_FAIL);
                return db;
            }
        }
    }
}
