using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using NUnit.Framework;
using ZentaTor.APE;
using ZentaTor.APE.Flows.CallManagement;

namespace ZentaTor.Tests.Telephony
{
    /// <summary>
    /// Calls run from IPConsole against the call_ peers: call_callee (registrar, callee and
    /// music-on-hold server; the console's in-dialog requests of incoming calls reach it too),
    /// call_caller (a caller that hangs up after the -d time), call_nooffer (a caller without an
    /// offer), call_refused (a caller that is refused or redirected), call_cancel (a caller that
    /// gives up) and call_options.
    /// </summary>
    [TestFixture]
    public class CallTests
    {
        private const string MediaPorts = "mediaportlow=16250\nmediaporthigh=16299\n";

        /// <summary>
        /// Starts call_callee on the port and the console registered with it; returns the
        /// console's SIP port (from the Contact of its REGISTER).
        /// </summary>
        private static int Start(ConsoleSession session, int port, string extra = "")
        {
            return session.StartRegistered("call_callee", port, MediaPort(port), MediaPorts + extra);
        }

        /// <summary>
        /// Starts a sipp caller on the port that makes one call to the console.
        /// </summary>
        private static Process Caller(ConsoleSession session, string scenario, int port, int console_port, string extra = "")
        {
            return session.StartPeer(scenario, port, "127.0.0.1:" + console_port, "-m 1 -s 100 " + MediaPort(port) + " " + extra);
        }

        private static string MediaPort(int port)
        {
            return "-mp " + (16300 + 4 * (port - 16200));
        }

        /// <summary>
        /// Waits for the sipp caller to end and checks that its scenario ran through.
        /// </summary>
        private static void Completed(Process peer, string scenario, int port)
        {
            Assert.IsTrue(peer.WaitForExit(15000), scenario + " did not end:\n" + ConsoleSession.PeerMessages(scenario, port));
            Assert.AreEqual(0, peer.ExitCode, scenario + " failed:\n" + ConsoleSession.PeerMessages(scenario, port));
        }

        /// <summary>
        /// The Call-IDs of the requests whose request line starts so, in order, each once.
        /// </summary>
        private static List<string> CallIds(string scenario, int port, string request_line)
        {
            return Regex.Matches(ConsoleSession.PeerMessages(scenario, port), "^" + request_line + @".*\r?\n(?:[^\n]+\n)*?Call-ID: (\S+)", RegexOptions.Multiline)
                .Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
        }

        [Test]
        public void DialIsAnsweredHangsUpWithByeAndRedials()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                // A one-port RTP range, kept by the APE of a later initialize too.
                Start(session, 16200, "mediaportlow=16250\nmediaporthigh=16250\n");
                // A call whose media cannot start on the taken port gives the port back.
                using (new UdpClient(16250))
                {
                    session.Send("dial 200");
                    session.Expect("call 1: state Ringing -> Terminated");
                }
                session.Send("dial 200");
                session.Expect("pete: new call 2 Outgoing Dialtone");
                session.Expect("call 2: state Dialtone -> Ringing");
                session.Expect("call 2: state Ringing -> Active");
                session.Send("hangup 2");
                session.Expect("call 2: state Active -> Terminated");
                ConsoleSession.WaitForMessage("call_callee", 16200, "^SIP/2.0 200 OK", "^CSeq: 2 BYE");

                session.Send("uninitialize");
                session.Expect("pete: status Initialized -> Uninitialized");
                session.Initialize();
                session.Send("redial");
                session.Expect("pete: new call 3 Outgoing Dialtone");
                session.Expect("call 3: state Ringing -> Active");
                Assert.AreEqual(2, CallIds("call_callee", 16200, @"INVITE sip:200@127\.0\.0\.1 ").Count);
                Assert.AreEqual(2, Regex.Matches(ConsoleSession.PeerMessages("call_callee", 16200), "^m=audio 16250 ", RegexOptions.Multiline).Count);
                session.Send("hangup 3");
                session.Expect("call 3: state Active -> Terminated");
                Assert.IsTrue(session.Quit());
            }
        }

        [Test]
        public void HangingUpARingingCallCancelsIt()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                Start(session, 16201);
                session.Send("dial 201");
                session.Expect("call 1: state Dialtone -> Ringing");
                // The call shows Ringing as soon as it is dialed; the callee rings a little later.
                ConsoleSession.WaitForMessage("call_callee", 16201, "^SIP/2.0 180 Ringing", "^CSeq: 1 INVITE");
                session.Send("hangup 1");
                session.Expect("call 1: state Ringing -> Terminated");
                ConsoleSession.WaitForMessage("call_callee", 16201, "^CANCEL sip:201@");
                ConsoleSession.WaitForMessage("call_callee", 16201, "^ACK sip:201@", "^To: .*;tag=");
                Assert.IsTrue(session.Quit());
            }
        }

        [Test]
        public void AnIncomingCallRingsIsAnsweredAndEndsWithTheCallersBye()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                int port = Start(session, 16202);
                Process caller = Caller(session, "call_caller", 16203, port, "-key codecs 0 -d 1000");
                session.Expect("pete: new call 1 Incoming Ringing 300");
                session.Send("answer 1");
                session.Expect("call 1: state Ringing -> Active");
                session.Expect("call 1: state Active -> Terminated");
                Completed(caller, "call_caller", 16203);
                Assert.IsTrue(session.Quit());
            }
        }

        [Test]
        public void AnIncomingCallIsRejectedOrDiverted()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                int port = Start(session, 16204);
                Process rejected = Caller(session, "call_refused", 16205, port);
                session.Expect("pete: new call 1 Incoming Ringing");
                session.Send("hangup 1");
                session.Expect("call 1: state Ringing -> Terminated");
                Completed(rejected, "call_refused", 16205);
                StringAssert.Contains("SIP/2.0 487 ", ConsoleSession.PeerMessages("call_refused", 16205));

                Process diverted = Caller(session, "call_refused", 16206, port);
                session.Expect("pete: new call 2 Incoming Ringing");
                session.Send("divert 2 400");
                session.Expect("call 2: state Ringing -> Terminated");
                Completed(diverted, "call_refused", 16206);
                ConsoleSession.WaitForMessage("call_refused", 16206, "^SIP/2.0 302 ", "^Contact: <sip:400@127.0.0.1>");
                Assert.IsTrue(session.Quit());
            }
        }

        [Test]
        public void OptionsAreAnsweredAndForwardAllRedirectsNewCalls()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                int port = Start(session, 16207);
                // call_options checks the Allow, Accept and Supported headers and the SDP.
                Completed(Caller(session, "call_options", 16208, port), "call_options", 16208);

                session.Send("forward 401");
                // The diagnostics run on Pete's thread after the forward.
                session.Send("diagnostics");
                session.Expect("^APE state: Registered");
                Completed(Caller(session, "call_refused", 16209, port), "call_refused", 16209);
                // A final response needs a To-tag.
                ConsoleSession.WaitForMessage("call_refused", 16209, "^SIP/2.0 302 ", "^Contact: <sip:401@127.0.0.1>", "^To: <sip:100@[^>]*>;tag=");
                Assert.IsTrue(session.Quit());
            }
        }

        [Test]
        public void HoldSendsSendonlyAndUnholdSendrecv()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                Start(session, 16210);
                session.Send("dial 200");
                session.Expect("call 1: state Ringing -> Active");
                session.Send("hold 1");
                session.Expect("call 1: state Active -> Held");
                ConsoleSession.WaitForMessage("call_callee", 16210, "^INVITE sip:200@", "^CSeq: 2 INVITE", "^a=sendonly");
                session.Send("unhold 1");
                session.Expect("call 1: state Held -> Active");
                ConsoleSession.WaitForMessage("call_callee", 16210, "^INVITE sip:200@", "^CSeq: 3 INVITE", "^a=sendrecv");

                // A refused hold drops the call at both ends, and Pete takes commands again.
                session.Send("dial 203");
                session.Expect("call 2: state Ringing -> Active");
                session.Send("hold 2");
                session.Expect("call 2: state Active -> Terminated");
                string refused = CallIds("call_callee", 16210, "INVITE sip:203@")[0];
                ConsoleSession.WaitForMessage("call_callee", 16210, "^BYE ", "^Call-ID: " + Regex.Escape(refused) + "$");
                session.Send("redial");
                session.Expect("call 3: state Ringing -> Active");
                Assert.IsTrue(session.Quit());
            }
        }

        [Test]
        public void HoldWithMusicOnHoldConnectsThePeerToTheMusicServer()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                Start(session, 16211, "musiconhold=500\n");
                session.Send("dial 200");
                session.Expect("call 1: state Ringing -> Active");
                session.Send("hold 1");
                session.Expect("call 1: state Active -> Held");
                // The music server gets an INVITE without an offer; its offer goes to the peer in
                // the re-INVITE and the peer's answer to the music server in the ACK.
                ConsoleSession.WaitForMessage("call_callee", 16211, "^INVITE sip:500@127.0.0.1 ", "^Content-Length: *0$");
                ConsoleSession.WaitForMessage("call_callee", 16211, "^INVITE sip:200@", "^CSeq: 2 INVITE", "^o=user1 ");
                ConsoleSession.WaitForMessage("call_callee", 16211, "^ACK ", "^To: <sip:500@127.0.0.1>;tag=", "^m=audio ");

                // Unhold and hang-up while held both release the music server's leg.
                session.Send("unhold 1");
                session.Expect("call 1: state Held -> Active");
                ConsoleSession.WaitForMessage("call_callee", 16211, "^BYE ", "^To: <sip:500@127.0.0.1>;tag=");
                session.Send("hold 1");
                session.Expect("call 1: state Active -> Held");
                session.Send("hangup 1");
                session.Expect("call 1: state Held -> Terminated");
                List<string> music = CallIds("call_callee", 16211, @"INVITE sip:500@");
                Assert.AreEqual(2, music.Count);
                ConsoleSession.WaitForMessage("call_callee", 16211, "^BYE ", "^Call-ID: " + Regex.Escape(music[1]) + "$", "^To: <sip:500@127.0.0.1>;tag=");
                Assert.IsTrue(session.Quit());
            }
        }

        /// <summary>
        /// Pete holds with a zero timeout and never reads the result, so this is seen on APE
        /// itself: a hold that waits reports whether the call is held, with music too.
        /// </summary>
        [Test]
        public void AHoldThatWaitsReportsTheCallHeldWithMusicOnHold()
        {
            using (ConsoleSession peers = new ConsoleSession())
            {
                peers.StartPeer("call_callee", 16222, extra: MediaPort(16222));
                Ape ape = ConsoleSession.RegisteredApe(16222, 16250, 16299);
                try
                {
                    ape.MohExtension = "500";
                    Assert.AreEqual(DialResult.Ok, ape.Dial(10000, "200"));
                    SipCall call = ape.Calls[0];
                    Assert.IsTrue(call.Hold(10000));
                    Assert.AreEqual(SipCallState.Held, call.State);
                    call.HangUp(5000);
                    ape.Unregister(5000);
                }
                finally
                {
                    ape.Dispose();
                }
            }
        }

        [Test]
        public void TheMusicServerHangingUpIsAnsweredAndTheCallStaysHeld()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                Start(session, 16212, "musiconhold=502\n");
                session.Send("dial 200");
                session.Expect("call 1: state Ringing -> Active");
                session.Send("hold 1");
                session.Expect("call 1: state Active -> Held");
                ConsoleSession.WaitForMessage("call_callee", 16212, "^SIP/2.0 200 OK", "^CSeq: 1 BYE", "^From: <sip:502@");
                session.Send("calls");
                session.Expect("^1 Outgoing Held 200");
                Assert.IsTrue(session.Quit());
            }
        }

        [Test]
        public void DialogTags_TheRemoteTagIsSentInReInviteAndBye()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                int port = Start(session, 16213);
                // Outgoing: the callee's tag comes in its 200.
                session.Send("dial 200");
                session.Expect("call 1: state Ringing -> Active");
                session.Send("hold 1");
                session.Expect("call 1: state Active -> Held");
                ConsoleSession.WaitForMessage("call_callee", 16213, "^INVITE sip:200@", "^CSeq: 2 INVITE", @"^To: <sip:200@127\.0\.0\.1>;tag=\d+inv\d+$");
                session.Send("hangup 1");
                session.Expect("call 1: state Held -> Terminated");
                ConsoleSession.WaitForMessage("call_callee", 16213, "^BYE sip:200@", @"^To: <sip:200@127\.0\.0\.1>;tag=\d+inv\d+$");

                // Incoming: the caller's tag comes in its INVITE; the console's BYE goes through
                // the registrar.
                Caller(session, "call_caller", 16214, port, "-key codecs 0 -d 30000");
                session.Expect("pete: new call 2 Incoming Ringing");
                session.Send("answer 2");
                session.Expect("call 2: state Ringing -> Active");
                session.Send("hangup 2");
                session.Expect("call 2: state Active -> Terminated");
                ConsoleSession.WaitForMessage("call_callee", 16213, "^BYE sip:300@", @"^To: <sip:300@[^>]*>;tag=\d+caller1$");
                Assert.IsTrue(session.Quit());
            }
        }

        [Test]
        public void SdpOfferAnswer_APcmaOnlyOfferGetsPcmaAndAnOfferlessInviteGetsTheOffer()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                session.StartPeer("call_callee", 16215, extra: MediaPort(16215));
                session.StartConsole(16215, extra: MediaPorts);
                session.Send("codecs \"G.711 PCMU\",\"G.711 PCMA\"");
                session.Expect("priority \"G.711 PCMU\",\"G.711 PCMA\"$");
                session.Initialize();
                int port = ConsoleSession.ConsolePort("call_callee", 16215);

                Process pcma = Caller(session, "call_caller", 16216, port, "-key codecs 8 -d 500");
                session.Expect("pete: new call 1 Incoming Ringing");
                session.Send("answer 1");
                session.Expect("call 1: state Active -> Terminated");
                Completed(pcma, "call_caller", 16216);
                ConsoleSession.WaitForMessage("call_caller", 16216, "^SIP/2.0 200 OK", "^CSeq: 1 INVITE", @"^m=audio \d+ RTP/AVP 8( 101)?$", "^a=rtpmap:8 pcma/8000");

                // call_nooffer checks the offer in the 200 and answers in its ACK.
                Process nooffer = Caller(session, "call_nooffer", 16217, port, "-d 500");
                session.Expect("pete: new call 2 Incoming Ringing");
                session.Send("answer 2");
                session.Expect("call 2: state Ringing -> Active");
                session.Expect("call 2: state Active -> Terminated");
                Completed(nooffer, "call_nooffer", 16217);
                Assert.IsTrue(session.Quit());
            }
        }

        [Test]
        public void Dispatch_EachByeAndCancelReachesOnlyItsOwnCall()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                int port = Start(session, 16218);
                Process first = Caller(session, "call_caller", 16219, port, "-key codecs 0 -d 9000");
                session.Expect("pete: new call 1 Incoming Ringing");
                session.Send("answer 1");
                session.Expect("call 1: state Ringing -> Active");

                // Answering the second call holds the first; the second caller hangs up first.
                Process second = Caller(session, "call_caller", 16220, port, "-key codecs 0 -d 1000");
                session.Expect("pete: new call 2 Incoming Ringing");
                session.Send("answer 2");
                session.Expect("call 2: state Ringing -> Active");
                session.Expect("call 2: state Active -> Terminated");
                Completed(second, "call_caller", 16220);
                session.Send("calls");
                session.Expect("^1 Incoming Held ");

                // A third caller gives up while its call rings.
                Process third = Caller(session, "call_cancel", 16221, port, "-d 500");
                session.Expect("pete: new call 3 Incoming Ringing");
                session.Expect("call 3: state Ringing -> Terminated");
                Completed(third, "call_cancel", 16221);
                session.Send("calls");
                session.Expect("^1 Incoming Held ");

                session.Expect("call 1: state Held -> Terminated", 20000);
                Completed(first, "call_caller", 16219);
                Assert.IsTrue(session.Quit());
            }
        }
    }
}
