using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using NUnit.Framework;

namespace ZentaTor.Tests.Telephony
{
    /// <summary>
    /// DTMF, conference and mute, voicemail waiting, presence publishing, served and watched
    /// subscriptions, run from IPConsole against evt_server (registrar, callee, presence and
    /// voicemail server, notifier) and evt_watcher (a watcher of the console).
    /// </summary>
    [TestFixture]
    public class MediaAndEventsTests
    {
        private const string Server = "evt_server";
        private const string Watcher = "evt_watcher";
        // Ports: evt_server on 16600-16632 (its RTP on port + 160), evt_watcher on 16640-16648
        // (RTP on port + 100), the console's RTP on 16700-16739.
        private const string MediaPorts = "mediaportlow=16700\nmediaporthigh=16739\n";

        /// <summary>
        /// Starts evt_server on the port, the console registered with it, and returns the
        /// console's SIP port (from the Contact of its REGISTER).
        /// </summary>
        private static int Start(ConsoleSession session, int port, int subexpires = 3600, int pubexpires = 3600, string extra = "")
        {
            return session.StartRegistered(Server, port, "-key expires 3600 -key subexpires " + subexpires + " -key pubexpires " + pubexpires +
                " -mp " + (port + 160) + " " + extra, MediaPorts);
        }

        /// <summary>
        /// Starts evt_watcher on the port: it subscribes to the console and refreshes after
        /// refresh_after_ms, without an Expires header when expires is 0.
        /// </summary>
        private static void StartWatcher(ConsoleSession session, int port, int console_port, string package, int expires, int refresh_after_ms)
        {
            session.StartPeer(Watcher, port, "127.0.0.1:" + console_port,
                "-m 1 -mp " + (port + 100) + " -d " + refresh_after_ms + " -key event " + package + " -key subexpires " + expires +
                " -key expiresheader " + (expires == 0 ? "Subject" : "Expires"));
        }

        /// <summary>
        /// The SIP messages the peer received and sent so far, one string each.
        /// </summary>
        private static List<string> Messages(string scenario, int port)
        {
            if (!System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sipp-" + scenario + "-" + port + ".log")))
            {
                return new List<string>();
            }
            return ConsoleSession.PeerMessages(scenario, port).Split(new[] { "-----------------------------------------------" }, StringSplitOptions.None)
                .Where(m => m.Contains("SIP/2.0")).ToList();
        }

        /// <summary>
        /// Polls the peer's messages until the condition holds or the time is up; returns them.
        /// </summary>
        private static List<string> WaitForMessages(string scenario, int port, Func<List<string>, bool> condition, int timeout_ms)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout_ms);
            List<string> messages = Messages(scenario, port);
            while (!condition(messages) && DateTime.UtcNow < end)
            {
                Thread.Sleep(100);
                messages = Messages(scenario, port);
            }
            return messages;
        }

        /// <summary>
        /// True when one message matches every pattern (^ and $ match at each line).
        /// </summary>
        private static bool Has(IEnumerable<string> messages, params string[] patterns)
        {
            return messages.Any(m => patterns.All(p => Regex.IsMatch(m, p, RegexOptions.Multiline)));
        }

        [Test]
        public void DtmfIsSentAndReceivedOutOfBand()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                // The callee offers telephone-event 101, plays digit 1 after the ACK and echoes
                // back the RTP it gets, so the console's own digit comes back to it.
                Start(session, 16600, extra: "-rtp_echo");
                session.Send("dial 200");
                session.Expect("call 1: dtmf received 1");
                session.Send("dtmf 1 5");
                session.Expect("call 1: dtmf received 5");
                session.Send("hangup 1");
                session.Expect("call 1: state Active -> Terminated");
            }
        }

        [Test]
        public void ConferenceMixesTwoCallsAndMuteMutesBoth()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                Start(session, 16604);
                session.Send("dial 200");
                session.Expect("call 1: state Ringing -> Active");
                session.Send("dial 201");
                session.Expect("call 2: state Ringing -> Active");
                session.Send("conference");
                session.Expect("pete: new call 3 ConferenceMaster");
                // Both calls are held, then taken off hold under the master.
                session.Expect("call 2: state Active -> Held");
                for (int i = 0; i < 2; i++)
                {
                    session.Expect("call 2: state Held -> Active|pete: state Working -> Idle");
                }
                session.Send("calls");
                session.Expect(@"^1 Outgoing Active \d+ in conference mixed ");
                session.Expect(@"^2 Outgoing Active \d+ in conference mixed ");
                session.Expect(@"^3 ConferenceMaster Active Conference \d+ s");
                session.Send("mute 3 on");
                session.Send("calls");
                session.Expect(@"^1 Outgoing Active \d+ muted in conference mixed ");
                session.Expect(@"^2 Outgoing Active \d+ muted in conference mixed ");
                session.Send("mute 3 off");
                session.Send("calls");
                session.Expect(@"^1 Outgoing Active \d+ in conference mixed ");
                // Hanging up the master hangs up both calls.
                session.Send("hangup 3");
                for (int i = 0; i < 3; i++)
                {
                    session.Expect("call [123]: state Active -> Terminated");
                }
            }
        }

        [Test]
        public void VoicemailWaitingShowsTheCounts()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                Start(session, 16608);
                session.Expect("pete: voicemail waiting True, unread 2, old 8, urgent unread 0, urgent old 2");
                // No MWI extension is set: the user's own address is subscribed.
                Assert.IsTrue(Has(Messages(Server, 16608), @"^SUBSCRIBE sip:100@127\.0\.0\.1 SIP/2\.0", "Event: message-summary"));
            }
        }

        [Test]
        public void PresenceIsPublishedRefreshedAndRemoved()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                // A 4 s publication is refreshed after half of it.
                Start(session, 16612, pubexpires: 4);
                List<string> messages = WaitForMessages(Server, 16612, m => Has(m, "^PUBLISH", "SIP-If-Match: etag1\r?\n"), 4000);
                Assert.IsTrue(Has(messages, "^PUBLISH", "Content-Type: application/pidf\\+xml", "<presence "), "initial PUBLISH");
                Assert.IsTrue(Has(messages, "^PUBLISH", "SIP-If-Match: etag1\r?\n", "Content-Length: 0"), "refresh PUBLISH");
                session.Send("uninitialize");
                session.Expect("pete: status Initialized -> Uninitialized");
                messages = WaitForMessages(Server, 16612, m => Has(m, "^PUBLISH", "^Expires: 0"), 2000);
                int removal = messages.FindIndex(m => Has(new[] { m }, "^PUBLISH", "^Expires: 0"));
                Assert.GreaterOrEqual(removal, 0, "removal PUBLISH");
                string held = Regex.Matches(string.Join("", messages.Take(removal)), @"SIP-ETag: (etag\d+)").Cast<Match>().Last().Groups[1].Value;
                Assert.IsTrue(Has(new[] { messages[removal] }, "^SIP-If-Match: " + held + "\r?$"), messages[removal]);
            }
        }

        [Test]
        public void ServedSubscriptionsNotifyDialogAndPresenceState()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                int console_port = Start(session, 16616);
                // The console sends its NOTIFYs through its SIP server, evt_server.
                StartWatcher(session, 16640, console_port, "dialog", 3600, 0);
                // An Expires header is optional: the presence watcher sends none.
                StartWatcher(session, 16644, console_port, "presence", 0, 0);
                WaitForMessages(Server, 16616, m => Has(m, "^NOTIFY sip:300@127\\.0\\.0\\.1:16644", "<presence ")
                    && Has(m, "^NOTIFY sip:300@127\\.0\\.0\\.1:16640", "<dialog-info "), 5000);
                session.Send("dial 200");
                session.Expect("call 1: state Ringing -> Active");
                session.Send("hangup 1");
                session.Expect("call 1: state Active -> Terminated");
                string dialog_notify = "^NOTIFY sip:300@127\\.0\\.0\\.1:16640 SIP/2\\.0";
                List<string> messages = WaitForMessages(Server, 16616, m => Has(m, dialog_notify, "<state>terminated</state>"), 5000);
                // Both watchers got 200 for the SUBSCRIBE and for its refresh.
                foreach (int watcher_port in new[] { 16640, 16644 })
                {
                    Func<List<string>, int> answers = m => m.Count(x => x.Contains("SIP/2.0 200 OK"));
                    Assert.AreEqual(2, answers(WaitForMessages(Watcher, watcher_port, m => answers(m) >= 2, 5000)));
                }
                Assert.IsTrue(Has(messages, "^NOTIFY sip:300@127\\.0\\.0\\.1:16644", "Content-Type: application/pidf\\+xml", "<basic>open</basic>"), "presence NOTIFY");
                Assert.IsTrue(Has(messages, dialog_notify, "Content-Type: application/dialog-info\\+xml", "<dialog-info "), "first dialog NOTIFY");
                foreach (string state in new[] { "early", "confirmed", "terminated" })
                {
                    Assert.IsTrue(Has(messages, dialog_notify, "<state>" + state + "</state>", "sip:200@127\\.0\\.0\\.1"), state);
                }
                // The console dialled 200: it initiated the dialog.
                Assert.IsTrue(Has(messages, dialog_notify, "direction=\"initiator\"", "sip:200@127\\.0\\.0\\.1"), "direction");
            }
        }

        [Test]
        public void WatchedLinesReachTheBlf()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                Start(session, 16620);
                session.Send("monitor 201 dialog");
                session.Expect(@"pete: blf 201 Busy, \[0\] Active 300$");
                session.Send("monitor 202 presence");
                session.Expect(@"pete: blf 202 Busy, \[0\] Active $");
                // The list's NOTIFY is multipart/related: RLMI plus one dialog-info per resource.
                session.Send("monitor list rls");
                session.Expect(@"pete: blf 201 Busy, \[0\] Active 300$");
                session.Expect(@"pete: blf 202 Alerting, \[0\] EarlyAlerting 301$");
            }
        }

        [Test]
        public void WatchedLinesComeBackWhenTheConsoleRegistersAgainAfterTheRegistrarDroppedIt()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                // evt_kick refuses the first refresh of the 4 s registration.
                session.StartRegistered("evt_kick", 16650, "-key expires 4 -mp 16810", MediaPorts);
                session.Send("monitor 201 dialog");
                session.Expect("pete: status Initialized -> Bug");
                session.Send("uninitialize");
                session.Initialize();
                session.Expect(@"pete: blf 201 Busy, \[0\] Active 300$");
            }
        }

        [Test]
        public void ClientSubscriptionsAreRefreshedBeforeTheyExpire()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                // The server grants 4 s: the voicemail and the list subscriptions (both renewed by
                // their Expires) must be refreshed inside their dialogs before that.
                Start(session, 16624, subexpires: 4);
                session.Send("monitor list rls");
                session.Expect(@"pete: blf 202 Alerting");
                string[] mwi_refresh = { "^SUBSCRIBE ", "^Event: message-summary", "^To: <[^>]*>;tag=", "^Expires: 3600" };
                string[] rls_refresh = { "^SUBSCRIBE ", "^Supported: eventlist", "^To: <[^>]*>;tag=", "^Expires: 3600" };
                List<string> messages = WaitForMessages(Server, 16624, m => Has(m, mwi_refresh) && Has(m, rls_refresh), 3500);
                Assert.IsTrue(Has(messages, mwi_refresh), "voicemail refresh");
                Assert.IsTrue(Has(messages, rls_refresh), "list refresh");
            }
        }

        [Test]
        public void AServedSubscriptionExpiresWhenNotRefreshed()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                int console_port = Start(session, 16628);
                // 2 s granted, refreshed only after 3.5 s.
                StartWatcher(session, 16648, console_port, "dialog", 2, 3500);
                List<string> watcher = WaitForMessages(Watcher, 16648, m => Has(m, "^SIP/2\\.0 481"), 6000);
                Assert.IsTrue(Has(watcher, "^SIP/2\\.0 481", "CSeq: 2 SUBSCRIBE"), "refresh of the expired subscription");
                Assert.IsTrue(Has(Messages(Server, 16628), "^NOTIFY sip:300@127\\.0\\.0\\.1:16648", "Subscription-State: terminated"), "terminating NOTIFY");
            }
        }

        [Test]
        public void ATerminatedNotifyEndsTheWatchedSubscription()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                // For 209 the notifier ends the subscription 1 s after its first NOTIFY and sends
                // one more NOTIFY in the ended dialog 0.5 s later.
                Start(session, 16632);
                session.Send("monitor 209 dialog");
                session.Expect(@"pete: blf 209 Busy, \[0\] Active 300$");
                List<string> messages = WaitForMessages(Server, 16632, m => Has(m, "^SIP/2\\.0 481", "From: <sip:209@", "CSeq: 4 NOTIFY"), 4000);
                Assert.IsTrue(Has(messages, "^SIP/2\\.0 481", "From: <sip:209@", "CSeq: 4 NOTIFY"), "NOTIFY in the ended subscription");
                Assert.AreEqual(1, messages.Count(m => Regex.IsMatch(m, "^SIP/2\\.0 200", RegexOptions.Multiline) && m.Contains("From: <sip:209@") && m.Contains("CSeq: 3 NOTIFY")),
                    "answers to the terminating NOTIFY");
            }
        }
    }
}
