using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ZentaTor.APE.Flows.CallManagement;
using ZentaTor.APE.SipTransactionLayer;
using ZentaTor.PhoneEasyTelephonyEngine.Audio;
using ZentaTor.PhoneEasyTelephonyEngine.Telephony;
using ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation;

namespace ZentaTor.IPConsole
{
    /// <summary>
    /// IPConsole.exe: reads the SIP account from a settings file, starts Pete and drives it with
    /// commands typed on standard input, one line each.
    /// </summary>
    internal static class Program
    {
        private const string Help =
            "initialize | uninitialize | dial <n> | redial | answer <call#> | hangup <call#> | hold <call#> | unhold <call#>\n" +
            "transfer <call#> <n> | park <call#> <orbit> | unpark <orbit> | consult <call#> | conference | divert <call#> <n>\n" +
            "forward <n|off> | dtmf <call#> <digit> | pickup <blf-url> <index> | mute <call#> on|off | calls\n" +
            "monitor <ext> dialog|presence|rls | unmonitor <ext> dialog|presence|rls | devices | audiodevices [in:<name>;out:<name>...]\n" +
            "select speakers|microphone|ringing <name> | volume <name> <0.0..1.0> | codecs [<priority csv>]\n" +
            "tone dial|ringback|ring|callwaiting|busy <file> | diagnostics | help | quit";

        /// <summary>
        /// Keys are case-insensitive. A later line with the same key overrides an earlier one.
        /// </summary>
        private static readonly Dictionary<string, string> _Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Calls are numbered by position from 1 and never removed, so numbers stay stable. It is
        /// locked because AddCall runs on Pete's dispatcher thread while commands run on the main
        /// thread.
        /// </summary>
        private static readonly List<IPeteCall> _Calls = new List<IPeteCall>();
        private static readonly Dictionary<string, IPeteBlf> _Blfs = new Dictionary<string, IPeteBlf>();

        private static int Main(string[] args)
        {
            Pete pete;
            SipAccount account;
            Contacts contacts;
            try
            {
                // A missing args[0] throws and is reported as the usage line.
                foreach (string raw in File.ReadAllLines(args[0]))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    // Lines starting with '#' are skipped, as are lines with no '=' or a leading
                    // '='. The split is at the first '=', so proxy=a=b gives the key proxy and the
                    // value a=b.
                    if (!line.StartsWith("#") && eq > 0)
                    {
                        _Settings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
                account = new SipAccount
                {
                    UserName = Setting("user", true),
                    DisplayName = Setting("user", true),
                    Password = Setting("password", true),
                    DomainName = Setting("domain", true),
                    RemotePort = ushort.Parse(Setting("port", true)),
                    Proxy = Setting("proxy", false)
                };
                CachedDns.FallbackDnsServer = IPAddress.Parse(Setting("dnsserver", true));
                // The audiodevices command later replaces this same variable.
                Environment.SetEnvironmentVariable("ZENTATOR_AUDIO_DEVICES", Setting("audiodevices", true));
                pete = new Pete();
                contacts = new Contacts(Setting("dominodata", false), Setting("mapidata", false), Setting("itemsperpage", false));
            }
            catch (Exception e)
            {
                Console.WriteLine("usage: IPConsole.exe <settings file>; " + e.Message);
                return 1;
            }
            // Failures from here on are only printed and the console still starts. A failure stops
            // the remaining settings in this block, so a bad mediaportlow leaves the ports, music
            // on hold and tones unset.
            try
            {
                Sink sink = new Sink("pete");
                // The sinks are attached before the settings, so events from later steps are
                // printed.
                pete.StatusChange = sink;
                pete.StateChange = sink;
                pete.CapabilitiesChange = sink;
                pete.NewCall = sink;
                pete.BlfUpdated = sink;
                pete.NewVoicemail = sink;
                pete.AudioSettings.PeteAudioDevicesUpdated = sink;
                pete.MediaPortRangeLow = int.Parse(Setting("mediaportlow", true));
                pete.MediaPortRangeHigh = int.Parse(Setting("mediaporthigh", true));
                pete.MusicOnHoldUri = Setting("musiconhold", false);
                foreach (string tone in new[] { "dial", "ringback", "ring", "callwaiting", "busy" })
                {
                    // Only the tones named in the settings are set. The others keep Pete's values.
                    if (Setting(tone + "tone", false) != null)
                    {
                        SetTone(pete.AudioSettings, tone, Setting(tone + "tone", false));
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("settings: " + e.Message);
            }
            Console.WriteLine("pete: status " + pete.Status + "; type help for the commands");
            string input;
            // End of input, where ReadLine returns null, ends the loop like quit.
            while ((input = Console.ReadLine()) != null && input.Trim() != "quit")
            {
                try
                {
                    // The contacts commands get the line first because their tokenizer keeps
                    // quoted words. Pete commands split on spaces and tabs only.
                    if (!contacts.Run(input))
                    {
                        Run(pete, account, input.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    Console.WriteLine("error: missing argument; type help");
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            // Contacts disconnect before Pete shuts down.
            contacts.Run("disconnect");
            // Shutdown is called again every 200 ms for as long as it returns true.
            while (pete.Shutdown())
            {
                Thread.Sleep(200);
            }
            return 0;
        }

        private static void Run(Pete pete, SipAccount account, string[] w)
        {
            IPeteAudioSettings audio = pete.AudioSettings;
            switch (w.Length == 0 ? "" : w[0])
            {
                case "":
                    break;
                case "initialize":
                    pete.Initialize(account);
                    break;
                case "uninitialize":
                    pete.Uninitialize();
                    break;
                case "dial":
                    pete.Dial(w[1]);
                    break;
                case "redial":
                    pete.Redial();
                    break;
                case "answer":
                    pete.Answer(Call(w[1]));
                    break;
                case "hangup":
                    pete.Hangup(Call(w[1]));
                    break;
                case "hold":
                    pete.Hold(Call(w[1]));
                    break;
                case "unhold":
                    pete.Unhold(Call(w[1]));
                    break;
                case "transfer":
                    pete.BlindTransfer(Call(w[1]), w[2]);
                    break;
                case "park":
                    pete.Park(Call(w[1]), w[2]);
                    break;
                case "unpark":
                    pete.Unpark(w[1]);
                    break;
                case "consult":
                    pete.ConsultativeTransfer(Call(w[1]));
                    break;
                case "conference":
                    pete.Conference();
                    break;
                case "divert":
                    pete.Divert(Call(w[1]), w[2]);
                    break;
                case "forward":
                    // "off" clears forwarding by passing null.
                    pete.SetForward(w[1] == "off" ? null : w[1]);
                    break;
                case "dtmf":
                    // The first character's code is cast to PeteDTMF, so '5' becomes 53. The
                    // length check rejects words like "12", and IsDefined rejects characters
                    // without a DTMF value. w[2] is never empty because the split removes empty
                    // entries.
                    PeteDTMF digit = (PeteDTMF)w[2][0];
                    if (w[2].Length != 1 || !Enum.IsDefined(typeof(PeteDTMF), digit))
                    {
                        throw new ArgumentException("digit must be one of 0-9 * #");
                    }
                    pete.SendDTMF(Call(w[1]), digit);
                    break;
                case "pickup":
                    IPeteBlf blf;
                    if (!_Blfs.TryGetValue(w[1], out blf))
                    {
                        throw new ArgumentException("no BLF update seen for " + w[1]);
                    }
                    // The index is 0-based, as HandleBlfUpdate prints it in brackets.
                    pete.Pickup(blf.GetCallInfo(int.Parse(w[2])));
                    break;
                case "mute":
                    Call(w[1]).Muted = w[2] == "on" ? true : w[2] == "off" ? false : throw new ArgumentException("on or off");
                    break;
                case "calls":
                    // Locked because AddCall may append from the dispatcher thread during the
                    // listing.
                    lock (_Calls)
                    {
                        for (int i = 0; i < _Calls.Count; i++)
                        {
                            Console.WriteLine(Describe(i + 1, _Calls[i]));
                        }
                    }
                    break;
                case "monitor":
                    // The subscription type is matched case-insensitively. An unknown name throws
                    // ArgumentException.
                    pete.AddMonitoredExtension(w[1], (SubscriptionType)Enum.Parse(typeof(SubscriptionType), w[2], true));
                    break;
                case "unmonitor":
                    pete.RemoveMonitoredExtension(w[1], (SubscriptionType)Enum.Parse(typeof(SubscriptionType), w[2], true));
                    break;
                case "devices":
                    foreach (IPeteAudioDevice d in Devices(audio.InputDevices, null))
                    {
                        Console.WriteLine("in  " + d.DeviceName + " volume " + d.Volume + (d.IsDefault ? " default" : "")
                            + (d == audio.MicrophoneDevice ? " microphone" : ""));
                    }
                    foreach (IPeteAudioDevice d in Devices(audio.OutputDevices, null))
                    {
                        Console.WriteLine("out " + d.DeviceName + " volume " + d.Volume + (d.IsDefault ? " default" : "")
                            + (d == audio.SpeakersDevice ? " speakers" : "") + (d == audio.RingingDevice ? " ringing" : ""));
                    }
                    break;
                case "audiodevices":
                    // Plugs and unplugs sound devices of the DirectShowLib stand-in, which reads this on every scan.
                    Environment.SetEnvironmentVariable("ZENTATOR_AUDIO_DEVICES", string.Join(" ", w.Skip(1)));
                    break;
                case "select":
                    switch (w[1])
                    {
                        case "speakers":
                            // The device name is rejoined from the remaining words with single
                            // spaces, so names with spaces work but runs of spaces collapse to
                            // one.
                            audio.SpeakersDevice = Device(audio.OutputDevices, string.Join(" ", w.Skip(2)));
                            break;
                        case "ringing":
                            audio.RingingDevice = Device(audio.OutputDevices, string.Join(" ", w.Skip(2)));
                            break;
                        case "microphone":
                            audio.MicrophoneDevice = Device(audio.InputDevices, string.Join(" ", w.Skip(2)));
                            break;
                        default:
                            throw new ArgumentException("speakers, microphone or ringing");
                    }
                    break;
                case "volume":
                    // The last word is the volume and the words between are the name. volume Line
                    // In 0.5 sets "Line In" to 0.5. InvariantCulture keeps '.' as the decimal
                    // point on every locale.
                    float volume = float.Parse(w[w.Length - 1], CultureInfo.InvariantCulture);
                    string name = string.Join(" ", w.Skip(1).Take(w.Length - 2));
                    List<IPeteAudioDevice> found = Devices(audio.InputDevices, name).Concat(Devices(audio.OutputDevices, name)).ToList();
                    if (found.Count == 0)
                    {
                        throw new ArgumentException("no device named " + name);
                    }
                    // The volume applies to every input and output device with that name.
                    found.ForEach(d => d.Volume = volume);
                    break;
                case "codecs":
                    if (w.Length > 1)
                    {
                        audio.CodecPrioritySequence = string.Join(" ", w.Skip(1));
                    }
                    Console.WriteLine("available " + audio.AvailableCodecs + "; priority " + audio.CodecPrioritySequence);
                    break;
                case "tone":
                    SetTone(audio, w[1], string.Join(" ", w.Skip(2)));
                    break;
                case "diagnostics":
                    Console.WriteLine(pete.Diagnostics.GetStateSnapshotAsText());
                    break;
                case "help":
                    Console.WriteLine(Help);
                    break;
                default:
                    throw new ArgumentException("unknown command " + w[0] + "; type help");
            }
        }

        private static string Setting(string key, bool required)
        {
            string value;
            // An empty value counts as missing. A required key throws, and an optional one returns
            // null.
            if (!_Settings.TryGetValue(key, out value) || value == "")
            {
                value = required ? throw new ArgumentException("missing setting " + key) : (string)null;
            }
            return value;
        }

        private static void SetTone(IPeteAudioSettings audio, string tone, string file)
        {
            switch (tone)
            {
                case "dial":
                    audio.DialToneFileName = file;
                    break;
                case "ringback":
                    audio.RingbackToneFileName = file;
                    break;
                case "ring":
                    audio.RingToneFileName = file;
                    break;
                case "callwaiting":
                    audio.CallWaitingToneFileName = file;
                    break;
                case "busy":
                    audio.BusyToneFileName = file;
                    break;
                default:
                    throw new ArgumentException("dial, ringback, ring, callwaiting or busy");
            }
        }

        /// <summary>
        /// Called by NewCall: gives the call the next number and hooks its event sinks.
        /// </summary>
        public static string AddCall(IPeteCall call)
        {
            int number;
            lock (_Calls)
            {
                // The number is the count right after the Add, inside the lock, so two calls
                // arriving together get different numbers.
                _Calls.Add(call);
                number = _Calls.Count;
            }
            // For a call that is not a PeteCall, the sink gets no call and prints no received
            // DTMF.
            Sink sink = new Sink("call " + number, call as PeteCall);
            call.StateChange = sink;
            call.CapabilitiesChange = sink;
            call.RemoteNumberChanged = sink;
            call.IsInConferenceChange = sink;
            call.ConferenceMasterUpdate = sink;
            return Describe(number, call);
        }

        /// <summary>
        /// Called by BlfUpdated: keeps the last update of each monitored URL for "pickup".
        /// </summary>
        public static void UpdateBlf(IPeteBlf blf)
        {
            // A later update for the same URL replaces the earlier one.
            _Blfs[blf.MonitoredUrl] = blf;
        }

        private static string Describe(int number, IPeteCall call)
        {
            return number + " " + call.Direction + " " + call.State + " " + call.RemoteNumber
                + (call.Muted ? " muted" : "") + (call.IsInConference ? " in conference" : "") + (Mixed(call) ? " mixed" : "")
                + " " + call.CallDurationSeconds + " s";
        }

        /// <summary>
        /// True when the media of the call's SIP leg is in a local conference mix.
        /// </summary>
        private static bool Mixed(IPeteCall call)
        {
            bool mixed = false;
            // Only a PeteCall exposes its SIP leg. Other calls are reported as not mixed.
            SipCall leg = call is PeteCall ? ((PeteCall)call).ApeCall : null;
            if (leg != null)
            {
                // mixed stays false when the leg has no RTP session.
                leg.AccessRtp(rtp => mixed = rtp != null && rtp.Conferenced);
            }
            return mixed;
        }

        private static IPeteCall Call(string number)
        {
            int i = int.Parse(number);
            lock (_Calls)
            {
                // The range check and the indexing share one lock, so the count cannot change
                // between them.
                if (i < 1 || i > _Calls.Count)
                {
                    throw new ArgumentException("no call " + number);
                }
                return _Calls[i - 1];
            }
        }

        private static IEnumerable<IPeteAudioDevice> Devices(IPeteAudioDeviceCollection list, string name)
        {
            for (int i = 0; i < list.DeviceCount; i++)
            {
                // Names match exactly, ignoring case. A null name yields every device.
                if (name == null || string.Equals(list.GetDevice(i).DeviceName, name, StringComparison.OrdinalIgnoreCase))
                {
                    yield return list.GetDevice(i);
                }
            }
        }

        private static IPeteAudioDevice Device(IPeteAudioDeviceCollection list, string name)
        {
            // When several devices share the name, the first one in the list is used.
            return Devices(list, name).FirstOrDefault() ?? throw new ArgumentException("no device named " + name);
        }
    }
}
