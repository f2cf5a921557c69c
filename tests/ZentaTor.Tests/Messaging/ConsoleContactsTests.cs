using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;
using ZentaTor.Tests.Telephony;

namespace ZentaTor.Tests.Messaging
{
    /// <summary>
    /// IPConsole run as a user runs it, its contacts commands on the Domino and MAPI33 stand-ins' sample data.
    /// </summary>
    [TestFixture, Timeout(120000)]
    public class ConsoleContactsTests
    {
        [Test]
        public void BrowsesPagesLooksUpAndSearchesTheSampleContacts()
        {
            // The console's temporary-view tracker file (Application.UserAppDataPath) goes to a
            // directory of its own.
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // A new directory for each run ensures the first start finds no tracker file, so the
            // second start can only read the one the first start wrote.
            string dir = Path.Combine(Path.GetTempPath(), "zentator-console-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            // One Outlook process serves both console starts, and finally kills it even if an
            // expectation fails.
            Process outlook = ContentManagerTests.StartOutlook(300);
            try
            {
                // The second start reads the view tracker that the first one wrote.
                for (int start = 0; start < 2; start++)
                {
                    using (ConsoleSession session = new ConsoleSession())
                    {
                        // The extra settings point the console at the sample Domino and MAPI data
                        // in the session directory.
                        session.StartConsole(15090, extra: "dominodata=" + Path.Combine(ConsoleSession.Directory, "DominoData.xml")
                            + "\nmapidata=" + Path.Combine(ConsoleSession.Directory, "MapiData.xml") + "\n");
                        session.Send("connect lotus Srv1 secret alice");
                        session.Expect(@"^contacts: page updated Srv1\\Acme Partners page 0$");
                        session.Send("folders");
                        session.Expect(@"^1 Srv1$");
                        session.Expect(@"^2 Srv1\\Acme Directory, 3 contacts$");
                        session.Expect(@"^3 Srv1\\Acme Partners, 1 contacts$");
                        session.Send("page 2");
                        session.Expect(@"^Srv1\\Acme Directory page 0 of 0-0, 3 contacts$");
                        session.Expect(@"^1 Alice Smith, Acme, office \+44 20 7946 0101, mobile \+44 7700 900101, asmith@Acme$");
                        session.Expect(@"^3 Carol O'Neil");
                        session.Send(@"lookup ""7946 0102"" ""Srv1\Acme Directory""");
                        session.Expect(@"^caller Bob Jones, Acme, office \+44 20 7946 0102");
                        // An unknown server gives "caller none" rather than an error.
                        session.Send(@"lookup ""7946 0102"" ""Srv9\Acme Directory""");
                        session.Expect("^caller none$");
                        session.Send("disconnect");
                        session.Expect("^disconnected$");
                        session.Send("connect outlook");
                        session.Send(@"search an ""\\Mailbox - Alice Smith\Contacts""");
                        session.Expect("^found 2 contacts$");
                        // Quit must succeed on both passes, or the second start would not read a
                        // finished tracker file.
                        Assert.IsTrue(session.Quit());
                    }
                }
            }
            finally
            {
                outlook.Kill();
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
        }
    }
}
