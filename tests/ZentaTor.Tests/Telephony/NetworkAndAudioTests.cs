using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NUnit.Framework;
using ZentaTor.APE;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.RealTimeProtocol;

namespace ZentaTor.Tests.Telephony
{
    /// <summary>
    /// Server discovery through DNS, audio devices, codecs and tones, NAT keep-alive, and the
    /// transaction rules under them. Ports 16000-16199: consoles take RTP ports 16100-16149,
    /// sipp peers their media ports from 16150 up.
    /// </summary>
    [TestFixture]
    public class NetworkAndAudioTests
    {
        /// <summary>
        /// Consoles get RTP ports 16100-16149, below the sipp media ports that start at 16150.
        /// </summary>
        private const string Media = "mediaportlow=16100\nmediaporthigh=16149\n";

        [Test]
        public void FindsTheRegistrarThroughSrvAndALookupsOnThisMachine()
        {
            // The log name carries the SIP port, so each test reads only its own dnsmasq queries.
            string log = Path.Combine(Path.GetTempPath(), "net-dnsmasq-16000.log");
            Process dns = StartDns(16000, log);
            try
            {
                using (ConsoleSession session = new ConsoleSession())
                {
                    session.StartPeer("registrar", 16000, extra: "-mp 16150");
                    // Nothing listens on the configured port: the registrar's comes from the SRV record.
                    session.StartConsole(16001, extra: Media + "domain=zentator.test\n");
                    session.Initialize();
                    Assert.IsTrue(session.Quit());
                    // The request URI carries the domain, not the host that the SRV record
                    // resolved to.
                    StringAssert.Contains("REGISTER sip:zentator.test SIP/2.0", ConsoleSession.PeerMessages("registrar", 16000));
                }
                string queries = File.ReadAllText(log);
                // The SRV query comes first, then an A query for the target with priority 0. The
                // priority-20 target is listed first, so the order of the records does not pick
                // the server.
                StringAssert.Contains("query[SRV] _sip._udp.zentator.test from 127.0.0.1", queries);
                StringAssert.Contains("query[A] sip.zentator.test from 127.0.0.1", queries);
            }
            finally
            {
                Stop(dns);
            }
        }

        [Test]
        public void ALiteralAddressSendsNoDnsQuery()
        {
            string log = Path.Combine(Path.GetTempPath(), "net-dnsmasq-16002.log");
            Process dns = StartDns(16002, log);
            try
            {
                using (ConsoleSession session = new ConsoleSession())
                {
                    session.StartPeer("registrar", 16002, extra: "-mp 16154");
                    // No domain is configured here. dnsmasq still runs, so any query would show in
                    // its log.
                    session.StartConsole(16002, extra: Media);
                    session.Initialize();
                    Assert.IsTrue(session.Quit());
                }
                StringAssert.DoesNotContain("query[", File.ReadAllText(log));
            }
            finally
            {
                Stop(dns);
            }
        }

        [Test]
        public void ListsSelectsAndSetsTheVolumeOfAudioDevicesAndFollowsThemUnpluggedAndBack()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                session.StartPeer("registrar", 16010, extra: "-mp 16158");
                session.StartConsole(16010, devices: "in:Microphone;out:Speakers;out:Headset", extra: Media);
                session.Initialize();
                session.Send("devices");
                session.Expect("^in  Microphone volume 1 default microphone$");
                session.Expect("^out Speakers volume 1 default speakers ringing$");
                session.Expect("^out Headset volume 1$");
                session.Send("select speakers Headset");
                session.Send("volume Headset 0.5");
                session.Send("devices");
                session.Expect("^out Speakers volume 1 default ringing$");
                // The volume may be printed in the current culture, so either decimal separator is
                // accepted.
                session.Expect("^out Headset volume 0[.,]5 speakers$");

                // The headset is unplugged: the speakers fall back to the default device.
                session.Send("audiodevices in:Microphone;out:Speakers");
                session.Expect("pete: audio devices updated");
                session.Send("devices");
                session.Expect("^out Speakers volume 1 default speakers ringing$");

                // No output device left: the account is unregistered, and registered again when one comes back.
                session.Send("audiodevices in:Microphone");
                session.Expect("pete: status Initialized -> NoAudioDevices");
                session.Expect("pete: state Working -> Idle");
                session.Send("diagnostics");
                // Once the account is unregistered, the diagnostics find no APE.
                session.Expect("^APE is null$");
                session.Send("audiodevices in:Microphone;out:Speakers;out:Headset");
                session.Expect("pete: status NoAudioDevices -> Uninitialized");
                session.Expect("pete: status Uninitialized -> Initialized");
                session.Send("diagnostics");
                session.Expect("^APE state: Registered$");
                Assert.IsTrue(session.Quit());
            }
        }

        [Test]
        public void OffersTheCodecsInPriorityOrderAndPlaysTheToneOfEachCallState()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                session.StartPeer("net_callee", 16020, extra: "-mp 16162");
                string tones = "";
                foreach (string tone in new[] { "dial", "ringback", "ring", "callwaiting", "busy" })
                {
                    // Each tone becomes a config line such as "dialtone=<path>", pointing at a
                    // file written by WriteTone.
                    tones += tone + "tone=" + WriteTone(tone) + "\n";
                }
                // The DirectShowLib stand-in reports what it plays through Trace; Mono sends that
                // to standard output with MONO_TRACE_LISTENER, which the console inherits.
                string listener = Environment.GetEnvironmentVariable("MONO_TRACE_LISTENER");
                // The console process copies the environment when it starts. The variable is
                // restored afterwards so later consoles do not inherit it.
                Environment.SetEnvironmentVariable("MONO_TRACE_LISTENER", "Console.Out");
                try
                {
                    session.StartConsole(16020, devices: "in:Microphone;out:Speakers;out:Headset", extra: Media + tones);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("MONO_TRACE_LISTENER", listener);
                }
                session.Initialize();
                session.Send("select ringing Headset");
                session.Send("codecs \"G.729A\",\"G.711 PCMA\"");
                session.Expect("priority \"G.729A\",\"G.711 PCMA\"$");
                // A refused list leaves the list as it was.
                session.Send("codecs \"G.711 PCMU\",foo");
                session.Expect("^error: Bad codec name");
                session.Send("codecs");
                session.Expect("priority \"G.729A\",\"G.711 PCMA\"$");

                session.Send("dial 200");
                session.Expect(Played("dial", "Speakers"));
                session.Expect(Played("ringback", "Speakers"));
                session.Expect("call 1: state Ringing -> Active");
                // Static RTP/AVP payload types 18 (G.729) and 8 (PCMA) must appear in the order
                // that was set. The refused list at 192 changed nothing.
                StringAssert.IsMatch(@"(?s)INVITE sip:200@.*\nm=audio \d+ RTP/AVP 18 8 101\r?\n", ConsoleSession.PeerMessages("net_callee", 16020));

                // A call comes in during the active call, then the active call ends.
                int port = ConsoleSession.ConsolePort("net_callee", 16020);
                // The second peer sends its single call (-m 1) to the port the console used toward
                // net_callee.
                session.StartPeer("net_caller", 16021, "127.0.0.1:" + port, "-m 1 -mp 16166");
                session.Expect("pete: new call 2 Incoming Ringing");
                session.Expect(Played("callwaiting", "Speakers"));
                session.Send("hangup 1");
                session.Expect("call 1: state Active -> Terminated");
                // Once the active call ends, the waiting call rings on the Headset, the ringing
                // device selected at 188.
                session.Expect(Played("ring", "Headset"));
                for (int i = 0; i < 3; i++)
                {
                    // From now on only the ring tone may play. Another call-waiting tone fails the
                    // assertion.
                    StringAssert.Contains("net-ring.wav", session.Expect("played \"[^\"]*net-(callwaiting|ring)\\.wav\"").Value, "the call-waiting tone goes on");
                }
                session.Send("hangup 2");
                session.Expect("call 2: state Ringing -> Terminated");

                session.Send("dial 486");
                session.Expect(Played("busy", "Speakers"));
                Assert.IsTrue(session.Quit());
            }
        }

        [Test]
        public void DevicesUnpluggedWhileACommandRunsDoNotStopTheEngine()
        {
            using (ConsoleSession session = new ConsoleSession())
            {
                // The registrar takes 4 s to answer; the devices are scanned every 2 s.
                session.StartPeer("net_slow_registrar", 16030, extra: "-mp 16170");
                session.StartConsole(16030, extra: Media);
                session.Send("initialize");
                // The registration to the slow registrar is still running when the devices vanish
                // below.
                session.Expect("pete: state Idle -> Working");
                session.Send("audiodevices in:Microphone");
                session.Expect("pete: status Uninitialized -> NoAudioDevices");
                // The registration ends, then the un-initialization runs.
                session.Expect("pete: state Working -> Idle");
                // After the slow registration completes, a second Working phase runs the
                // un-initialization.
                session.Expect("pete: state Idle -> Working");
                session.Expect("pete: state Working -> Idle");
                session.Send("diagnostics");
                session.Expect("^APE is null$");
                Assert.IsTrue(session.Quit());
            }
        }

        [Test]
        public void VolumeReachesTheMediaOfCallsInProgressAndOfLaterCalls()
        {
            using (ConsoleSession peers = new ConsoleSession())
            {
                peers.StartPeer("registrar", 16040, extra: "-mp 16174");
                // This APE runs inside the test process, using the same console media port range,
                // so its call objects can be inspected.
                Ape ape = ConsoleSession.RegisteredApe(16040, 16100, 16149);
                try
                {
                    // These volumes are set before the call exists and must be applied to its
                    // media when it starts.
                    ape.SetSpeakersVolume(0.5f);
                    ape.SetMicrophoneVolume(0.5f);
                    Assert.AreEqual(DialResult.Ok, ape.Dial(10000, "200"));
                    SipCall call = ape.Calls[0];
                    Assert.AreEqual("speakers 0.5, microphone 0.5", Volumes(call));
                    ape.SetSpeakersVolume(0.25f);
                    ape.SetMicrophoneVolume(0.75f);
                    // Changing the volumes during the call must reach the media already running.
                    Assert.AreEqual("speakers 0.25, microphone 0.75", Volumes(call));
                    call.HangUp(5000);
                    ape.Unregister(5000);
                }
                finally
                {
                    ape.Dispose();
                }
            }
        }

        /// <summary>
        /// RFC 3261 timers: retransmissions after T1 = 0.5 s, doubling (INVITE, Timer A) or
        /// doubling up to T2 = 4 s (REGISTER, Timer E), until 64*T1 = 32 s (Timers B and F); and
        /// the keep-alive 30 s after registering, which happens in the same half minute.
        /// </summary>
        [Test]
        public void KeepsTheNatBindingAliveAndRetransmitsUnansweredRequestsUntilTheyTimeOut()
        {
            // Only the registrar peer answers. The silent peer makes every REGISTER go unanswered.
            using (UdpPeer registrar = new UdpPeer(16050, true))
            using (UdpPeer silent = new UdpPeer(16051, false))
            using (ConsoleSession calling = new ConsoleSession())
            using (ConsoleSession registering = new ConsoleSession())
            {
                registering.StartConsole(16051, extra: Media);
                calling.StartConsole(16050, extra: Media);
                registering.Send("initialize");
                calling.Initialize();
                calling.Send("dial 200");
                calling.Expect("call 1: state Dialtone -> Ringing");
                // INVITE retransmissions stop at Timer B, 32 s after the first send, so the wait
                // allows 40 s.
                calling.Expect("call 1: state Ringing -> Terminated", 40000);
                registering.Expect("pete: status Uninitialized -> ServerUnavailable", 10000);

                // Gaps of 0.5+1+2+4+8+16 add up to 31.5 s, so seven INVITEs go out before 32 s.
                AssertSchedule(new double[] { 0.5, 1, 2, 4, 8, 16 }, registrar.Times("INVITE "));
                CollectionAssert.IsEmpty(registrar.Times("CANCEL "), "CANCEL for an INVITE that got no provisional response");
                // Doubling stops at T2: 0.5+1+2 plus seven gaps of 4 add up to 31.5 s, so eleven
                // REGISTERs go out.
                AssertSchedule(new double[] { 0.5, 1, 2, 4, 4, 4, 4, 4, 4, 4 }, silent.Times("REGISTER "));
                // A keep-alive is a bare CRLF pair. Only one falls inside the roughly 32 s of the
                // test.
                double[] keepalives = registrar.Times("\r\n\r\n");
                Assert.AreEqual(1, keepalives.Length, "keep-alives");
                Assert.AreEqual(30, keepalives[0] - registrar.Times("REGISTER ")[0], 1.0, "keep-alive after registering");
                Assert.IsTrue(calling.Quit());
                Assert.IsTrue(registering.Quit());
            }
        }

        [Test]
        public void AnswersADigestChallengeWithoutQopAndASecondChallengeNot()
        {
            using (ConsoleSession right = new ConsoleSession())
            using (ConsoleSession wrong = new ConsoleSession())
            {
                right.StartPeer("net_digest", 16060, extra: "-mp 16178");
                wrong.StartPeer("net_digest", 16061, extra: "-mp 16182");
                right.StartConsole(16060, extra: Media);
                wrong.StartConsole(16061, password: "wrong", extra: Media);
                right.Send("initialize");
                wrong.Send("initialize");
                right.Expect("pete: status .* -> Initialized");
                wrong.Expect("pete: status .* -> BadCredentials");
                Assert.IsTrue(right.Quit());
                Assert.IsTrue(wrong.Quit());

                string authorization = Regex.Match(ConsoleSession.PeerMessages("net_digest", 16060), "Authorization: Digest [^\r\n]*").Value;
                StringAssert.Contains("realm=\"zentator.test\", nonce=\"5c0a11d1", authorization);
                StringAssert.Contains("opaque=\"0a4f\"", authorization);
                // The challenge carries no qop, so the answer must leave out cnonce and nc.
                StringAssert.DoesNotMatch("qop=|cnonce=|nc=", authorization);
                string refused = ConsoleSession.PeerMessages("net_digest", 16061);
                // Two REGISTERs are expected: the first one and the one carrying credentials. The
                // second challenge gets no further attempt.
                Assert.AreEqual(2, Regex.Matches(refused, "^REGISTER sip:", RegexOptions.Multiline).Count, refused);
            }
        }

        /// <summary>
        /// dnsmasq on 127.0.0.1:53 only (the port the code asks), logging every query:
        /// _sip._udp.zentator.test names sip.zentator.test:port, which is 127.0.0.1.
        /// </summary>
        private static Process StartDns(int sip_port, string log)
        {
            // Deleting the old log keeps the wait loop below from seeing an earlier "cleared
            // cache" line.
            File.Delete(log);
            ProcessStartInfo info = new ProcessStartInfo("dnsmasq",
                "--conf-file=/dev/null --keep-in-foreground --pid-file= --listen-address=127.0.0.1 --bind-interfaces --port=53 " +
                "--no-resolv --no-hosts --log-queries --log-facility=" + log +
                // A worse (higher priority number) record listed first, on 127.0.0.2.
                " --srv-host=_sip._udp.zentator.test,slow.zentator.test," + (sip_port + 1) + ",20,0 --address=/slow.zentator.test/127.0.0.2" +
                " --srv-host=_sip._udp.zentator.test,sip.zentator.test," + sip_port + ",0,0 --address=/sip.zentator.test/127.0.0.1");
            info.UseShellExecute = false;
            // Standard error is read only to explain an early exit.
            info.RedirectStandardError = true;
            Process dns = Process.Start(info);
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            // The "cleared cache" line in the log marks dnsmasq as ready. WaitForExit doubles as a
            // 100 ms poll.
            while (!(File.Exists(log) && File.ReadAllText(log).Contains("cleared cache")))
            {
                if (dns.WaitForExit(100))
                {
                    // Something else (a system resolver) already serves 127.0.0.1:53.
                    Assert.Inconclusive("dnsmasq cannot serve 127.0.0.1:53: " + dns.StandardError.ReadToEnd());
                }
                if (DateTime.UtcNow > end)
                {
                    Stop(dns);
                    Assert.Fail("dnsmasq did not start");
                }
            }
            return dns;
        }

        private static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            // Waiting after Kill frees port 53 before the next test starts its own dnsmasq.
            process.WaitForExit();
        }

        private static string Played(string tone, string device)
        {
            return "DirectShowLib stand-in: played \"[^\"]*net-" + tone + "\\.wav\" on \"" + device + "\"";
        }

        /// <summary>0.2 s of silence as an 8 kHz 8-bit mono WAV file in the temporary directory.</summary>
        private static string WriteTone(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), "net-" + name + ".wav");
            // In 8-bit unsigned PCM, 0x80 is silence. 1600 samples at 8000 Hz last 0.2 s.
            byte[] samples = Enumerable.Repeat((byte)0x80, 1600).ToArray();
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size is the file length minus 8: "WAVE" (4) + the fmt chunk (24) + the
                // data header (8) = 36, plus the samples.
                writer.Write(36 + samples.Length);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // fmt chunk: 16 bytes, PCM (1), one channel, 8000 Hz, 8000 bytes per second (8000
                // × 1 byte), block align 1, 8 bits.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(8000);
                writer.Write(8000);
                writer.Write((short)1);
                writer.Write((short)8);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples.Length);
                writer.Write(samples);
            }
            return path;
        }

        /// <summary>The volumes the call's media stack (the ManagedRtp stand-in) was given.</summary>
        private static string Volumes(SipCall call)
        {
            object stack = null;
            call.AccessRtp(delegate (Rtp rtp)
            {
                // The field is read by name through reflection. If that name changes, GetField
                // returns null and this line throws.
                stack = typeof(Rtp).GetField("_CCNMediaTerm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rtp);
            });
            Func<string, object> field = name => stack.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(stack);
            // InvariantCulture prints "0.5" whatever the machine's culture is.
            return string.Format(CultureInfo.InvariantCulture, "speakers {0}, microphone {1}", field("speakerVolume"), field("microphoneVolume"));
        }

        /// <summary>The gaps between the sends, each within 0.3 s.</summary>
        private static void AssertSchedule(double[] gaps, double[] times)
        {
            string seen = string.Join(", ", times.Select(t => t.ToString("0.00", CultureInfo.InvariantCulture)));
            // n gaps need exactly n+1 sends. An extra or missing retransmission fails here.
            Assert.AreEqual(gaps.Length + 1, times.Length, "sends at " + seen);
            for (int i = 0; i < gaps.Length; i++)
            {
                Assert.AreEqual(gaps[i], times[i + 1] - times[i], 0.3, "sends at " + seen);
            }
        }

        /// <summary>
        /// A SIP peer on 127.0.0.1:port, here because sipp does not show keep-alive packets: it
        /// notes each datagram with its arrival time and, when told to, answers every request
        /// but INVITE and ACK with 200 (no challenge).
        /// </summary>
        private sealed class UdpPeer : IDisposable
        {
            private readonly UdpClient _Socket;
            private readonly bool _Answer;
            /// <summary>
            /// Times are measured from construction, so only the differences between them matter.
            /// </summary>
            private readonly Stopwatch _Clock = Stopwatch.StartNew();
            private readonly List<KeyValuePair<double, string>> _Received = new List<KeyValuePair<double, string>>();

            public UdpPeer(int port, bool answer)
            {
                _Socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                _Answer = answer;
                Thread thread = new Thread(_Receive);
                // A background thread does not keep the test process alive if Dispose is skipped.
                thread.IsBackground = true;
                thread.Start();
            }

            /// <summary>Seconds since the start at which datagrams starting with the text came.</summary>
            public double[] Times(string start)
            {
                // The receive thread adds entries concurrently, so the list is read under the same
                // lock.
                lock (_Received)
                    return _Received.Where(r => r.Value.StartsWith(start, StringComparison.Ordinal)).Select(r => r.Key).ToArray();
            }

            private void _Receive()
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        string text = Encoding.UTF8.GetString(_Socket.Receive(ref from));
                        lock (_Received)
                            _Received.Add(new KeyValuePair<double, string>(_Clock.Elapsed.TotalSeconds, text));
                        // INVITE is never answered, so it keeps retransmitting until it times out.
                        // ACK gets no response in SIP.
                        if (_Answer && Regex.IsMatch(text, "^[A-Z]+ sip:") && !Regex.IsMatch(text, "^(INVITE|ACK) "))
                        {
                            StringBuilder response = new StringBuilder("SIP/2.0 200 OK\r\n");
                            // The headers end at the first empty line. The body is not copied.
                            foreach (string line in text.Split(new[] { "\r\n" }, StringSplitOptions.None).TakeWhile(l => l.Length > 0))
                            {
                                if (Regex.IsMatch(line, "^(Via|From|Call-ID|CSeq|Contact):", RegexOptions.IgnoreCase))
                                    response.Append(line).Append("\r\n");
                                else if (Regex.IsMatch(line, "^To:", RegexOptions.IgnoreCase))
                                    response.Append(line).Append(line.Contains(";tag=") ? "" : ";tag=net").Append("\r\n");
                            }
                            // The Expires value keeps the registration valid for the whole test,
                            // so no re-registration mixes into the counted REGISTERs.
                            byte[] datagram = Encoding.UTF8.GetBytes(response.Append("Expires: 3600\r\nContent-Length: 0\r\n\r\n").ToString());
                            _Socket.Send(datagram, datagram.Length, from);
                        }
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }

            public void Dispose()
            {
                // Closing the socket makes the blocked Receive throw, which the receive thread
                // catches to end its loop.
                _Socket.Close();
            }
        }
    }
}
