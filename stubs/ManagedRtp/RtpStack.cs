// Plain stand-in for the native media engine behind ManagedRtp.RtpStack (a device; its native code is not in the sources):
// the members ZentaTor.APE calls (Rtp.cs, Ape.cs). StartRX binds a UDP socket on the local adapter IP and
// receive port and throws when the port is taken; a receive thread raises TelephonyEventRX once per
// RFC 2833 telephone-event (payload type 101, as ZentaTor.APE's SDP offers) and ignores every other packet.
// StartDtmfTone (not in-band) sends RFC 2833 events to the audio destination, from the receive
// socket when it is bound. Mute, volume, token and conference state are kept in memory;
// conference membership is a static registry by token. No audio.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ManagedRtp
{
	public partial class RtpStack
	{
		private const int TelephoneEventPayloadType = 101;
		// Event codes 0-15 of RFC 2833 in order, as the ASCII codes ZentaTor.APE's DTMF enum uses.
		private const string TelephoneEventCodes = "0123456789*#ABCD";
		// 20 ms steps at the 8000 Hz clock of telephone-event/8000; 5 steps make a 100 ms tone.
		private const int ToneStepUnits = 160;
		private const int ToneSteps = 5;
		private const int ToneEndPackets = 3;
		private const int ToneVolume = 10;
		private const int TonePacketIntervalMs = 20;

		private static readonly Random random = new Random();
		private static int lastToken;
		// Conference membership: token of the instance that called Conference -> tokens it added.
		private static readonly Dictionary<uint, HashSet<uint>> conferences = new Dictionary<uint, HashSet<uint>>();

		private readonly object mediaLock = new object();
		private readonly uint token = (uint)Interlocked.Increment(ref lastToken);
		private readonly uint ssrc = NextRandom();
		private readonly uint timestampBase = NextRandom();
		private readonly Stopwatch clock = Stopwatch.StartNew();
		private ushort sequence = (ushort)NextRandom();
		private readonly Queue<int> pendingTones = new Queue<int>();
		private bool sendingTones;

		private bool microphoneEnabled = true;
		private float microphoneVolume = 1.0f;
		private float speakerVolume = 1.0f;
		private int receivePort;
		private IPAddress localAdapterIP = IPAddress.Any;
		private IPEndPoint destination;
		private Socket rxSocket;
		private Socket txSocket;
		private bool txStarted;

		public void Initialize()
		{
			// Nothing to open: there are no audio devices.
		}

		public void UnInitialize()
		{
			StopTX();
			StopRX();
			lock (conferences)
			{
				conferences.Remove(token);
				List<uint> emptied = new List<uint>();
				foreach (KeyValuePair<uint, HashSet<uint>> entry in conferences)
				{
					if (entry.Value.Remove(token) && entry.Value.Count == 0)
					{
						emptied.Add(entry.Key);
					}
				}
				foreach (uint master in emptied)
				{
					conferences.Remove(master);
				}
			}
		}

		public void SetAudioCodecRX(int codec, int p2, int p3, int p4)
		{
			// No audio: there is nothing to decode.
		}

		public void SetAudioCodecTX(int codec, int p2, int p3, int p4, int p5, int p6)
		{
			// No audio: there is nothing to encode.
		}

		public void SetMicrophoneVolume(float volume)
		{
			microphoneVolume = volume;
		}

		public void SetSpeakerVolume(float volume)
		{
			speakerVolume = volume;
		}

		public void SetAudioReceivePort(int port)
		{
			receivePort = port;
		}

		public void SetAudioLocalAdapterIP(string ip)
		{
			localAdapterIP = IPAddress.Parse(ip);
		}

		/// <summary>
		/// Binds the receive socket; throws SocketException when the port is taken.
		/// </summary>
		public void StartRX(string speakerDevice)
		{
			lock (mediaLock)
			{
				StopRX();
				Socket socket = new Socket(localAdapterIP.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
				try
				{
					// Mono sets SO_REUSEADDR on every socket, which lets a second UDP bind share a
					// taken port; without it the bind fails as it does on .NET.
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
					socket.Bind(new IPEndPoint(localAdapterIP, receivePort));
				}
				catch
				{
					socket.Close();
					throw;
				}
				rxSocket = socket;
				Thread thread = new Thread(Receive);
				thread.IsBackground = true;
				thread.Name = "RtpStack RX " + socket.LocalEndPoint;
				thread.Start(socket);
			}
		}

		public void StopRX()
		{
			lock (mediaLock)
			{
				if (rxSocket != null)
				{
					rxSocket.Close();
					rxSocket = null;
				}
			}
		}

		public void SetAudioDestination(string ip, int port)
		{
			lock (mediaLock)
			{
				destination = new IPEndPoint(IPAddress.Parse(ip), port);
			}
		}

		public void StartTX(string microphoneDevice)
		{
			lock (mediaLock)
			{
				if (destination == null)
				{
					throw new InvalidOperationException("No audio destination set.");
				}
				if (txSocket == null)
				{
					txSocket = new Socket(destination.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
				}
				txStarted = true;
			}
		}

		public void StopTX()
		{
			lock (mediaLock)
			{
				txStarted = false;
				if (txSocket != null)
				{
					txSocket.Close();
					txSocket = null;
				}
			}
		}

		/// <summary>
		/// Out of band: queues an RFC 2833 event for the audio destination and returns; tones are
		/// sent in call order. In-band there is nothing to send (no audio). Codes outside
		/// 0-9 * # A-D and tones while the transmitter is stopped are dropped.
		/// </summary>
		public void StartDtmfTone(int asciiTone, bool inband, int p3, int p4)
		{
			if (inband || asciiTone <= 0 || asciiTone > 127)
			{
				return;
			}
			int eventCode = TelephoneEventCodes.IndexOf(char.ToUpperInvariant((char)asciiTone));
			if (eventCode < 0)
			{
				return;
			}
			lock (pendingTones)
			{
				pendingTones.Enqueue(eventCode);
				if (sendingTones)
				{
					return;
				}
				sendingTones = true;
			}
			ThreadPool.QueueUserWorkItem(SendPendingTones);
		}

		public void GetMicrophoneEnabled(ref bool enabled)
		{
			enabled = microphoneEnabled;
		}

		public void StartMicrophone()
		{
			microphoneEnabled = true;
		}

		public void StopMicrophone()
		{
			microphoneEnabled = false;
		}

		public void GetToken(ref uint token)
		{
			token = this.token;
		}

		public void Conference(uint slaveToken)
		{
			lock (conferences)
			{
				HashSet<uint> members;
				if (!conferences.TryGetValue(token, out members))
				{
					members = new HashSet<uint>();
					conferences.Add(token, members);
				}
				members.Add(slaveToken);
			}
		}

		public void Unconference(uint slaveToken)
		{
			lock (conferences)
			{
				HashSet<uint> members;
				if (conferences.TryGetValue(token, out members) && members.Remove(slaveToken) && members.Count == 0)
				{
					conferences.Remove(token);
				}
			}
		}

		/// <summary>
		/// True when another instance has called Conference with this instance's token.
		/// </summary>
		public void GetConferenced(ref bool conferenced)
		{
			lock (conferences)
			{
				conferenced = false;
				foreach (HashSet<uint> members in conferences.Values)
				{
					if (members.Contains(token))
					{
						conferenced = true;
						break;
					}
				}
			}
		}

		/// <summary>
		/// True while this instance holds at least one token it added with Conference.
		/// </summary>
		public void GetConferenceMaster(ref bool master)
		{
			lock (conferences)
			{
				master = conferences.ContainsKey(token);
			}
		}

		private void Receive(object state)
		{
			Socket socket = (Socket)state;
			byte[] buffer = new byte[2048];
			bool haveLast = false;
			uint lastSsrc = 0;
			uint lastTimestamp = 0;
			while (true)
			{
				int length;
				try
				{
					EndPoint from = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
					length = socket.ReceiveFrom(buffer, ref from);
				}
				catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
				{
					// Windows reports an ICMP port unreachable for an earlier send here.
					continue;
				}
				catch (SocketException)
				{
					return;
				}
				catch (ObjectDisposedException)
				{
					return;
				}

				// RTP version 2 with the telephone-event payload type; anything else is ignored.
				if (length < 12 || (buffer[0] >> 6) != 2 || (buffer[1] & 0x7F) != TelephoneEventPayloadType)
				{
					continue;
				}
				int offset = 12 + 4 * (buffer[0] & 0x0F);
				if ((buffer[0] & 0x10) != 0)
				{
					if (length < offset + 4)
					{
						continue;
					}
					offset += 4 + 4 * ((buffer[offset + 2] << 8) | buffer[offset + 3]);
				}
				int end = length;
				if ((buffer[0] & 0x20) != 0)
				{
					end -= buffer[length - 1];
				}
				// Raised once, on the first end packet of an event; the repeated end packets carry
				// the same SSRC and timestamp.
				if (end - offset < 4 || (buffer[offset + 1] & 0x80) == 0)
				{
					continue;
				}
				uint timestamp = ReadUInt32(buffer, 4);
				uint packetSsrc = ReadUInt32(buffer, 8);
				if (haveLast && timestamp == lastTimestamp && packetSsrc == lastSsrc)
				{
					continue;
				}
				haveLast = true;
				lastTimestamp = timestamp;
				lastSsrc = packetSsrc;
				int eventCode = buffer[offset];
				if (eventCode >= TelephoneEventCodes.Length || !IsCurrentRX(socket))
				{
					continue;
				}
				int durationMs = ((buffer[offset + 2] << 8) | buffer[offset + 3]) / 8;
				try
				{
					raise_TelephonyEventRX(TelephoneEventCodes[eventCode], durationMs, 0);
				}
				catch (Exception ex)
				{
					// A failing handler must not end the receive thread (and the process with it).
					Trace.TraceError("RtpStack: TelephonyEventRX handler failed: " + ex);
				}
			}
		}

		private bool IsCurrentRX(Socket socket)
		{
			lock (mediaLock)
			{
				return rxSocket == socket;
			}
		}

		private void SendPendingTones(object state)
		{
			while (true)
			{
				int eventCode;
				lock (pendingTones)
				{
					if (pendingTones.Count == 0)
					{
						sendingTones = false;
						return;
					}
					eventCode = pendingTones.Dequeue();
				}
				SendTelephoneEvent(eventCode);
			}
		}

		/// <summary>
		/// ToneSteps packets with growing duration, then ToneEndPackets end packets, all with the
		/// timestamp of the event's start; the first packet has the marker bit.
		/// </summary>
		private void SendTelephoneEvent(int eventCode)
		{
			uint timestamp = unchecked(timestampBase + (uint)(clock.ElapsedMilliseconds * 8));
			int count = ToneSteps + ToneEndPackets;
			for (int i = 1; i <= count; i++)
			{
				bool endPacket = i > ToneSteps;
				int duration = Math.Min(i, ToneSteps) * ToneStepUnits;
				byte[] packet = new byte[16];
				packet[0] = 0x80;
				packet[1] = (byte)((i == 1 ? 0x80 : 0) | TelephoneEventPayloadType);
				WriteUInt32(packet, 4, timestamp);
				WriteUInt32(packet, 8, ssrc);
				packet[12] = (byte)eventCode;
				packet[13] = (byte)((endPacket ? 0x80 : 0) | ToneVolume);
				packet[14] = (byte)(duration >> 8);
				packet[15] = (byte)duration;
				if (!SendPacket(packet))
				{
					return;
				}
				if (i < count)
				{
					Thread.Sleep(TonePacketIntervalMs);
				}
			}
		}

		private bool SendPacket(byte[] packet)
		{
			lock (mediaLock)
			{
				if (!txStarted || destination == null)
				{
					return false;
				}
				Socket socket = rxSocket != null && rxSocket.AddressFamily == destination.AddressFamily ? rxSocket : txSocket;
				ushort number = sequence++;
				packet[2] = (byte)(number >> 8);
				packet[3] = (byte)number;
				try
				{
					socket.SendTo(packet, destination);
					return true;
				}
				catch (SocketException)
				{
					return false;
				}
			}
		}

		private static uint NextRandom()
		{
			byte[] bytes = new byte[4];
			lock (random)
			{
				random.NextBytes(bytes);
			}
			return BitConverter.ToUInt32(bytes, 0);
		}

		private static uint ReadUInt32(byte[] buffer, int offset)
		{
			return (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
		}

		private static void WriteUInt32(byte[] buffer, int offset, uint value)
		{
			buffer[offset] = (byte)(value >> 24);
			buffer[offset + 1] = (byte)(value >> 16);
			buffer[offset + 2] = (byte)(value >> 8);
			buffer[offset + 3] = (byte)value;
		}
	}
}
