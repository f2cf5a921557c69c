using System.Text.RegularExpressions;
using System.Threading;
using NUnit.Framework;

namespace ZentaTor.Tests.Telephony
{
    [TestFixture]
    public class RegistrationTests
    {
        [Test]
        public void RegistersWithDigestAuthRefreshesAndUnregisters()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                session.StartPeer("registrar", 15060, extra: "-key expires 4");
                session.StartConsole(15060);
                session.Initialize();
                // A 4 s grant is renewed after half of it.
                Thread.Sleep(3500);
                session.Send("uninitialize");
                session.Expect("pete: status Initialized -> Uninitialized");
                Assert.IsTrue(session.Quit());

                string messages = ConsoleSession.PeerMessages("registrar", 15060);
                // The lazy header run cannot cross a blank line, so only REGISTERs whose own
                // headers carry Digest credentials for user 100 are counted.
                MatchCollection registers = Regex.Matches(messages, @"REGISTER sip:127\.0\.0\.1 SIP/2\.0[^\n]*\n(?:[^\n]+\n)*?Authorization: Digest username=""100""");
                Assert.GreaterOrEqual(registers.Count, 3, messages);
                // (?s) lets .* span lines, so any REGISTER followed later by Expires: 0 passes.
                StringAssert.IsMatch(@"(?s)REGISTER sip:.*Expires: 0", messages);
            }
        }
    }
}
