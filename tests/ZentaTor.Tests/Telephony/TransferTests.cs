using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using NUnit.Framework;

namespace ZentaTor.Tests.Telephony
{
    /// <summary>
    /// Blind and consultative transfer, park and unpark, being transferred, pickup through BLF
    /// and being replaced, run from IPConsole against the xfer_ peers: xfer_referee (registrar
    /// and callees that take the console's REFERs), xfer_referrer (callees that REFER the
    /// console), xfer_pickup (dialog notifier and the caller of a ringing call) and
    /// xfer_replacer (a caller that takes over a call of the console with Replaces).
    /// </summary>
    [TestFixture]
    public class TransferTests
    {
        private const string MediaPorts = "mediaportlow=16560\nmediaporthigh=16599\n";

        /// <summary>
        /// Starts the registrar scenario on the port and the console registered with it; returns
        /// the console's SIP port (from the Contact of its REGISTER).
        /// </summary>
        private static int Start(ConsoleSession session, string scenario, int port)
        {
            return session.StartRegistered(scenario, port, "-mp " + (port + 100), MediaPorts);
        }

        private static string Header(string message, string name)
        {
            return Regex.Match(message, "^" + name + @": *(.*)$", RegexOptions.Multiline).Groups[1].Value;
        }

        [Test]
        public void BlindTransferParkAndUnpark()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                Start(session, "xfer_referee", 16400);
                session.Send("dial 200");
                session.Expect("call 1: state Ringing -> Active");
                // An active call is held first, then REFERred; NOTIFY "200 OK" ends it.
                session.Send("transfer 1 300");
                session.Expect("call 1: state Active -> Held");
                session.Expect("call 1: state Held -> Terminated");
                string refer = ConsoleSession.WaitForMessage("xfer_referee", 16400, "^REFER ", "^Refer-To: <sip:300@127\\.0\\.0\\.1>$", "^Referred-By: <sip:100@127\\.0\\.0\\.1>$");
                ConsoleSession.WaitForMessage("xfer_referee", 16400, "^BYE ", "^Call-ID: " + Regex.Escape(Header(refer, "Call-ID")) + "$", "REFER was successful");

                session.Send("dial 200");
                session.Expect("call 2: state Ringing -> Active");
                session.Send("park 2 700");
                session.Expect("call 2: state Held -> Terminated");
                ConsoleSession.WaitForMessage("xfer_referee", 16400, "^REFER ", "^Refer-To: <sip:700@127\\.0\\.0\\.1>$");

                session.Send("unpark 700");
                session.Expect("call 3: remote number 700");
                session.Expect("call 3: state Ringing -> Active");
                ConsoleSession.WaitForMessage("xfer_referee", 16400, "^INVITE sip:700@127\\.0\\.0\\.1 SIP/2\\.0$");
            }
        }

        [Test]
        public void TheFinalSipfragOfAReferDecidesWhetherTheCallEnds()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                // The referee answers a REFER to 487 or 486 with that code in the final NOTIFY.
                Start(session, "xfer_referee", 16402);
                session.Send("dial 200");
                session.Expect("call 1: state Ringing -> Active");
                session.Send("transfer 1 487");
                session.Expect("call 1: state Held -> Terminated");

                // Any other failure abandons the transfer: the call stays held and can be resumed.
                session.Send("dial 200");
                session.Expect("call 2: state Ringing -> Active");
                session.Send("transfer 2 486");
                session.Expect("call 2: state Active -> Held");
                string notify = ConsoleSession.WaitForMessage("xfer_referee", 16402, "^NOTIFY ", "^SIP/2\\.0 486 Transfer Failed$");
                ConsoleSession.WaitForMessage("xfer_referee", 16402, "^SIP/2\\.0 200 OK$", "^CSeq: " + Regex.Escape(Header(notify, "CSeq")) + "$",
                    "^Call-ID: " + Regex.Escape(Header(notify, "Call-ID")) + "$");
                session.Send("unhold 2");
                session.Expect("call 2: state Held -> Active", 8000);
                session.Send("hangup 2");
                session.Expect("call 2: state Active -> Terminated");
            }
        }

        [Test]
        public void ConsultativeTransferReplacesTheActiveCallAtTheTarget()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                Start(session, "xfer_referee", 16404);
                session.Send("dial 200");
                session.Expect("call 1: state Ringing -> Active");
                session.Send("dial 300");
                session.Expect("call 2: state Ringing -> Active");
                session.Send("consult 1");
                // Call 1 ends on the final NOTIFY, call 2 when the target (300) hangs up.
                session.Expect("call [12]: state .* -> Terminated");
                session.Expect("call [12]: state .* -> Terminated");

                string ack = ConsoleSession.WaitForMessage("xfer_referee", 16404, "^ACK ", "^To: <sip:300@127\\.0\\.0\\.1>;tag=");
                string replaces = Header(ack, "Call-ID") + ";to-tag=" + Regex.Match(Header(ack, "To"), "tag=(.*)").Groups[1].Value +
                    ";from-tag=" + Regex.Match(Header(ack, "From"), "tag=(.*)").Groups[1].Value;
                string refer = ConsoleSession.WaitForMessage("xfer_referee", 16404, "^REFER ", "^Refer-To: ");
                Assert.AreEqual("<sip:300@127.0.0.1?Replaces=" + replaces.Replace(";", "%3b").Replace("=", "%3d").Replace(".", "%2e") + ">",
                    Header(refer, "Refer-To"));
                StringAssert.Contains("sip:200@127.0.0.1", Header(refer, "To"));
            }
        }

        [Test]
        public void BeingTransferredCallsTheTargetAndHangsUpOnTheReferrer()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                // 200 REFERs the console to 300 once the call is up.
                Start(session, "xfer_referrer", 16406);
                session.Send("dial 200");
                session.Expect("call 1: state Ringing -> Active");
                session.Expect("call 1: remote number 300");
                ConsoleSession.WaitForMessage("xfer_referrer", 16406, "^SIP/2\\.0 202 Accepted$", "^CSeq: \\d+ REFER$");
                string invite = ConsoleSession.WaitForMessage("xfer_referrer", 16406, "^INVITE sip:300@127\\.0\\.0\\.1 SIP/2\\.0$");
                ConsoleSession.WaitForMessage("xfer_referrer", 16406, "^NOTIFY ", "^Event: refer$", "^SIP/2\\.0 100 Trying$");
                string notify = ConsoleSession.WaitForMessage("xfer_referrer", 16406, "^NOTIFY ", "^Subscription-State: terminated", "^SIP/2\\.0 200 OK$");
                // The BYE ends the referrer's dialog, so it is addressed to the referrer.
                ConsoleSession.WaitForMessage("xfer_referrer", 16406, "^BYE ", "^Call-ID: " + Regex.Escape(Header(notify, "Call-ID")) + "$",
                    "^To: <sip:200@127\\.0\\.0\\.1>;tag=");
                session.Send("hangup 1");
                session.Expect("call 1: state Active -> Terminated");
                ConsoleSession.WaitForMessage("xfer_referrer", 16406, "^BYE ", "^Call-ID: " + Regex.Escape(Header(invite, "Call-ID")) + "$",
                    "^To: <sip:300@127\\.0\\.0\\.1>;tag=");
            }
        }

        [Test]
        public void AReferWithoutReferredByGets400AndTheCallStays()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                // 201 sends its REFER without Referred-By.
                Start(session, "xfer_referrer", 16408);
                session.Send("dial 201");
                session.Expect("call 1: state Ringing -> Active");
                ConsoleSession.WaitForMessage("xfer_referrer", 16408, "^SIP/2\\.0 400 Bad Request$", "^CSeq: \\d+ REFER$");
                session.Send("calls");
                session.Expect(@"^1 Outgoing Active \d+ ");
                Assert.IsFalse(ConsoleSession.PeerMessages("xfer_referrer", 16408).Contains("INVITE sip:300@"));
            }
        }

        [Test]
        public void PicksUpACallSeenThroughBlf()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                // 200 rings with a call from 300; the peer answers the pickup INVITE only when its
                // Replaces names that dialog as RFC 3891 has it, and sends 481 otherwise.
                Start(session, "xfer_pickup", 16410);
                session.Send("monitor 200 dialog");
                session.Expect(@"pete: blf 200 .*\[0\] EarlyAlerting 300");
                session.Send("pickup 200 0");
                session.Expect("call 1: state Ringing -> Active");
                ConsoleSession.WaitForMessage("xfer_pickup", 16410, "^INVITE sip:300@127\\.0\\.0\\.1 SIP/2\\.0$",
                    "^Replaces: pickme@127\\.0\\.0\\.1;to-tag=callertag;from-tag=calleetag$");

                // A second pickup of 300 is refused, as a call to 300 exists: its dial tone call
                // ends at once instead of waiting for the step's timeout.
                session.Send("pickup 200 0");
                session.Expect("call 2: state Dialtone -> Terminated", 5000);
            }
        }

        [Test]
        public void AnInviteWithReplacesTakesOverTheCall()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                int console_port = Start(session, "xfer_referee", 16412);
                session.Send("dial 200");
                session.Expect("call 1: state Ringing -> Active");
                string ack = ConsoleSession.WaitForMessage("xfer_referee", 16412, "^ACK ", "^To: <sip:200@127\\.0\\.0\\.1>;tag=");
                // The console dialed, so its own tag is the From tag of the dialog.
                session.StartPeer("xfer_replacer", 16414, "127.0.0.1:" + console_port, "-m 1 -mp 16530 -key callid " + Header(ack, "Call-ID") +
                    " -key totag " + Regex.Match(Header(ack, "From"), "tag=(.*)").Groups[1].Value +
                    " -key fromtag " + Regex.Match(Header(ack, "To"), "tag=(.*)").Groups[1].Value);
                session.Expect("call 1: remote number 300");
                ConsoleSession.WaitForMessage("xfer_replacer", 16414, "^SIP/2\\.0 200 OK$", "^CSeq: 1 INVITE$");
                ConsoleSession.WaitForMessage("xfer_referee", 16412, "^BYE ", "^Call-ID: " + Regex.Escape(Header(ack, "Call-ID")) + "$", "Dialog replaced");
                session.Send("calls");
                session.Expect(@"^1 \w+ Active 300 ");
                session.Send("hangup 1");
                session.Expect("call 1: state Active -> Terminated");
            }
        }
    }
}
