using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using NUnit.Framework;
using ZentaTor.APE;
using ZentaTor.APE.SipTransactionLayer;

namespace ZentaTor.Tests.Telephony
{
    /// <summary>
    /// IPConsole.exe run as a user runs it, with SIP peers played by sipp on 127.0.0.1: commands
    /// go to its standard input, and its one-line events are read back.
    /// </summary>
    public sealed class ConsoleSession : IDisposable
    {
        private readonly List<Process> _Peers = new List<Process>();
        private readonly BlockingCollection<string> _Lines = new BlockingCollection<string>();
        private readonly StringBuilder _Transcript = new StringBuilder();
        private Process _Console;

        public static string Directory
        {
            get { return TestContext.CurrentContext.TestDirectory; }
        }

        /// <summary>
        /// Starts sipp on 127.0.0.1:port with a scenario from Scenarios/, as a server, or as a
        /// client of remote (host:port) when one is given.
        /// </summary>
        public Process StartPeer(string scenario, int port, string remote = null, string extra = "")
        {
            string log = Path.Combine(Path.GetTempPath(), "sipp-" + scenario + "-" + port + ".log");
            File.Delete(log);
            ProcessStartInfo info = new ProcessStartInfo("sipp",
                "-sf \"" + Path.Combine(Directory, "Telephony", "Scenarios", scenario + ".xml") + "\" -i 127.0.0.1 -p " + port +
                " -mi 127.0.0.1 -nostdin -trace_msg -message_file \"" + log + "\" " +
                (extra.Contains("-key expires") ? "" : "-key expires 3600 ") + extra + " " + (remote ?? ""));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process peer = Process.Start(info);
            peer.OutputDataReceived += delegate { };
            peer.ErrorDataReceived += delegate { };
            peer.BeginOutputReadLine();
            peer.BeginErrorReadLine();
            _Peers.Add(peer);
            return peer;
        }

        /// <summary>
        /// What the sipp peer on that port received and sent so far.
        /// </summary>
        public static string PeerMessages(string scenario, int port)
        {
            string log = Path.Combine(Path.GetTempPath(), "sipp-" + scenario + "-" + port + ".log");
            using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// The console's SIP port, from the Contact of the REGISTER that the peer on that port got.
        /// </summary>
        public static int ConsolePort(string scenario, int port)
        {
            return int.Parse(Regex.Match(PeerMessages(scenario, port), @"Contact: <sip:100@127\.0\.0\.1:(\d+)>").Groups[1].Value);
        }

        /// <summary>
        /// Waits until one message the peer received or sent matches every pattern (^ and $
        /// match at each line) and returns it; fails the test with the messages when none does
        /// in time.
        /// </summary>
        public static string WaitForMessage(string scenario, int port, params string[] patterns)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(10000);
            List<string> messages;
            do
            {
                messages = PeerMessages(scenario, port).Replace("\r", "")
                    .Split(new[] { "-----------------------------------------------" }, StringSplitOptions.None).ToList();
                string found = messages.FirstOrDefault(m => patterns.All(p => Regex.IsMatch(m, p, RegexOptions.Multiline)));
                if (found != null)
                {
                    return found;
                }
                System.Threading.Thread.Sleep(100);
            }
            while (DateTime.UtcNow < end);
            Assert.Fail("No message matching " + string.Join(" / ", patterns) + " in:\n" + string.Join("----", messages));
            return null;
        }

        /// <summary>
        /// ZentaTor.APE's user agent on its own (no console) for the account at 127.0.0.1:port, with its
        /// media ports from media_low to media_high, registered; the caller disposes of it.
        /// </summary>
        public static Ape RegisteredApe(int port, int media_low, int media_high)
        {
            CachedDns.FallbackDnsServer = IPAddress.Loopback;
            Ape ape = new Ape();
            ape.UserName = "100";
            ape.Password = "secret";
            ape.UnresolvedDomain = "127.0.0.1";
            ape.UnresolvedRemotePort = (ushort)port;
            ape.MediaPortRange.MinPort = media_low;
            ape.MediaPortRange.MaxPort = media_high;
            ape.ResetNetworking();
            if (!ape.Register(10000))
            {
                ape.Dispose();
                Assert.Fail("APE did not register with 127.0.0.1:" + port);
            }
            return ape;
        }

        /// <summary>
        /// Writes a settings file for the account at 127.0.0.1:port and starts IPConsole with it.
        /// </summary>
        public void StartConsole(int port, string password = "secret", string devices = "in:Microphone;out:Speakers", string extra = "")
        {
            string settings = Path.Combine(Path.GetTempPath(), "ipconsole-" + Guid.NewGuid().ToString("N") + ".settings");
            File.WriteAllText(settings, "user=100\npassword=" + password + "\ndomain=127.0.0.1\nport=" + port +
                "\nmediaportlow=40000\nmediaporthigh=40100\ndnsserver=127.0.0.1\naudiodevices=" + devices + "\n" + extra);
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Directory, "IPConsole.exe") + "\" \"" + settings + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "null";
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            _Console = Process.Start(info);
            _Console.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                    _Lines.Add(e.Data);
            };
            _Console.BeginOutputReadLine();
        }

        public void Send(string command)
        {
            _Transcript.AppendLine("> " + command);
            _Console.StandardInput.WriteLine(command);
            _Console.StandardInput.Flush();
        }

        /// <summary>
        /// Waits for the next output line that matches the pattern; fails the test with the
        /// transcript when none comes in time.
        /// </summary>
        public Match Expect(string pattern, int timeout_ms = 15000)
        {
            Regex regex = new Regex(pattern);
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout_ms);
            string line;
            while (_Lines.TryTake(out line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            {
                _Transcript.AppendLine(line);
                Match match = regex.Match(line);
                if (match.Success)
                    return match;
            }
            Assert.Fail("No line matching " + pattern + " came. Transcript:\n" + _Transcript);
            return null;
        }

        /// <summary>
        /// Registers the console with the registrar and waits for the status to say so.
        /// </summary>
        public void Initialize()
        {
            Send("initialize");
            Expect("pete: status .* -> Initialized");
        }

        /// <summary>
        /// Starts the scenario on the port as the registrar, with peer_extra, and the console
        /// registered with it, with console_extra in its settings; returns the console's SIP port.
        /// </summary>
        public int StartRegistered(string scenario, int port, string peer_extra, string console_extra)
        {
            StartPeer(scenario, port, extra: peer_extra);
            StartConsole(port, extra: console_extra);
            Initialize();
            return ConsolePort(scenario, port);
        }

        /// <summary>
        /// Quits the console; true when it ended by itself within the time.
        /// </summary>
        public bool Quit(int timeout_ms = 30000)
        {
            Send("quit");
            return _Console.WaitForExit(timeout_ms);
        }

        public void Dispose()
        {
            if (_Console != null && !_Console.HasExited)
            {
                try
                {
                    Send("quit");
                }
                catch (IOException)
                {
                }
                if (!_Console.WaitForExit(30000))
                    _Console.Kill();
            }
            foreach (Process peer in _Peers)
            {
                if (!peer.HasExited)
                    peer.Kill();
                peer.WaitForExit();
            }
        }
    }
}
