using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Independentsoft.Sip;
using Independentsoft.Sip.Methods;
using Independentsoft.Sip.Responses;

using ZentaTor.LogUtils;
using ZentaTor.APE.MessageTransportModel;

namespace ZentaTor.APE.SipTransactionLayer
{
	/// <summary>
	/// The SIP transport (one UDP socket) and the RFC 3261 transaction layer of one Ape.
	/// <para>
	/// Threading: one receive thread per socket parses datagrams and runs all transaction
	/// bookkeeping itself (matching, absorbing retransmissions, ACKs for non-2xx, digest
	/// retries), under one lock and without calling any upper-layer code. One timer thread
	/// (50 ms ticks) drives retransmissions and timeouts under the same lock. Everything that
	/// reaches upper-layer code runs on short-lived worker threads, one serial queue per key:
	/// requests and unclaimed responses are queued per Call-ID (so a dialog's INVITE is handled
	/// before its ACK/CANCEL/BYE, while other dialogs go on in parallel and the receive thread
	/// is never blocked by a flow, e.g. InviteServerTransaction's 2 s wait for its 180 or a
	/// handler that waits for a response); the 1xx events and the final result of one INVITE
	/// wait are queued on a key of their own, so a final response becomes visible only after
	/// the 1xx handlers before it have run, and never waits behind a blocked request handler.
	/// Final responses of other requests wake their waiter directly.
	/// </para>
	/// </summary>
	public class SipClientTransaction : IDisposable
	{
		#region Waits handed to the callers of SendRequest

		/// <summary>
		/// The outcome of one request sent through SendRequest, across its digest retries.
		/// </summary>
		public class TaskResponseWait
		{
			private readonly ManualResetEvent _Done = new ManualResetEvent(false);
			private Response _FinalResponse;

			// Everything below is guarded by the layer's lock.
			internal readonly SipClientTransaction Layer;
			internal readonly Request Request;
			internal ClientTx Current;
			internal bool Finishing;
			internal int AuthRetries;
			internal readonly Dictionary<string, string> AnsweredNonces = new Dictionary<string, string>();
			internal readonly Dictionary<string, KeyValuePair<string, string>> Credentials = new Dictionary<string, KeyValuePair<string, string>>();

			internal TaskResponseWait(SipClientTransaction layer, Request request)
			{
				Layer = layer;
				Request = request;
			}

			/// <summary>
			/// Blocks until the final response arrives and returns it; returns null when the
			/// transaction timed out, could not be sent, or the layer was disposed. An ACK has no
			/// response, so its wait returns null at once.
			/// </summary>
			public Response WaitForFinalTaskResponse()
			{
				_Done.WaitOne();
				return _FinalResponse;
			}

			/// <summary>Called under the layer's lock; only the first call counts.</summary>
			internal void Finish(Response final_response)
			{
				if (Finishing)
				{
					return;
				}
				Finishing = true;
				OnFinish(final_response);
			}

			internal virtual void OnFinish(Response final_response)
			{
				Publish(final_response);
			}

			/// <summary>Called under the layer's lock for each 1xx of the current transaction.</summary>
			internal virtual void OnProvisional(Response response)
			{
			}

			internal void Publish(Response final_response)
			{
				_FinalResponse = final_response;
				_Done.Set();
			}
		}

		/// <summary>
		/// The wait for an INVITE: it also reports the 1xx responses, and it knows the INVITE that
		/// was actually sent last.
		/// </summary>
		public class InviteTaskResponseWait : TaskResponseWait
		{
			private SipResponseEventHandler _Intermediate;
			// 1xx responses that arrived before anybody subscribed; handed to the first subscriber.
			private readonly List<Response> _Buffered = new List<Response>();
			private readonly string _DispatchKey;

			internal InviteTaskResponseWait(SipClientTransaction layer, Request request)
				: base(layer, request)
			{
				_DispatchKey = "wait:" + layer._NextWaitId();
			}

			/// <summary>
			/// Raised for every 1xx of the INVITE, in order, on a worker thread. A 1xx that arrives
			/// before the first handler is added is kept and given to that handler, unless the
			/// final response came first.
			/// </summary>
			public event SipResponseEventHandler IntermediateResponseReceived
			{
				add
				{
					lock (Layer._Sync)
					{
						_Intermediate += value;
						if (value != null && _Buffered.Count > 0)
						{
							if (!Finishing)
							{
								foreach (Response response in _Buffered)
								{
									_QueueDelivery(response);
								}
							}
							_Buffered.Clear();
						}
					}
				}
				remove
				{
					lock (Layer._Sync)
					{
						_Intermediate -= value;
					}
				}
			}

			/// <summary>
			/// The INVITE as last sent. After a digest retry it carries the new branch, CSeq and
			/// credentials, so ACK and CANCEL built from it match the live transaction.
			/// </summary>
			public Request LastInvite
			{
				get { return Request; }
			}

			internal override void OnProvisional(Response response)
			{
				if (Finishing)
				{
					return;
				}
				if (_Intermediate == null)
				{
					_Buffered.Add(response);
				}
				else
				{
					_QueueDelivery(response);
				}
			}

			internal override void OnFinish(Response final_response)
			{
				_Buffered.Clear();
				Layer._Dispatcher.Enqueue(_DispatchKey, delegate { Publish(final_response); });
			}

			private void _QueueDelivery(Response response)
			{
				Layer._Dispatcher.Enqueue(_DispatchKey, delegate { _Deliver(response); });
			}

			private void _Deliver(Response response)
			{
				SipResponseEventHandler handler;
				lock (Layer._Sync)
				{
					handler = _Intermediate;
				}
				if (handler == null)
				{
					return;
				}
				foreach (SipResponseEventHandler h in handler.GetInvocationList())
				{
					try
					{
						h(response);
					}
					catch (System.Exception ex)
					{
						_Log("A 1xx handler failed: " + ex, LogDetailLevel.Error);
					}
				}
			}
		}

		#endregion

		#region Internal bookkeeping types

		internal enum TxState
		{
			Calling,		// Calling (INVITE) or Trying (non-INVITE)
			Proceeding,
			Completed,		// final non-2xx (INVITE, ACKed by the layer) or any final (non-INVITE)
			Accepted,		// 2xx to INVITE: absorbs 2xx retransmissions (RFC 6026)
			Terminated
		}

		/// <summary>One client transaction; everything is guarded by the layer's lock.</summary>
		internal sealed class ClientTx
		{
			internal string Key;
			internal string Method;
			internal bool IsInvite;
			internal Request Request;
			internal byte[] Data;
			internal IPEndPoint Destination;
			internal TaskResponseWait Wait;
			internal TxState State;
			internal int Interval;
			internal long RetransmitAt;
			internal long TimeoutAt;
			internal long RemoveAt;

			// What was sent, for the ACK and CANCEL the layer builds.
			internal string Uri;
			internal string TopVia;
			internal string From;
			internal string To;
			internal string CallId;
			internal string Route;
			internal long CSeqNumber;

			internal byte[] Ack;
			internal readonly HashSet<string> AcceptedTags = new HashSet<string>();
			internal readonly Dictionary<string, byte[]> AcksFor2xx = new Dictionary<string, byte[]>();
			internal bool CancelRequested;
			internal bool CancelSent;
			internal ReasonHeader CancelReason;
		}

		/// <summary>One server transaction as far as the layer sees it: the request and the last response sent.</summary>
		internal sealed class ServerTx
		{
			internal string Method;
			internal string CallId;
			internal string CSeq;
			internal string[] Vias;
			internal long CreatedAt;
			internal long RemoveAt;
			internal byte[] LastResponse;
			internal IPEndPoint ResponseDestination;
			internal int LastStatus;
			internal bool Acked;
			internal long RetransmitAt;		// Timer G for a non-2xx final response to INVITE
			internal int Interval;
			internal long GiveUpAt;
		}

		private sealed class CSeqCounter
		{
			internal long Last;
			internal long UsedAt;
		}

		/// <summary>The bound UDP socket and its receive thread.</summary>
		private sealed class UdpTransport
		{
			internal readonly Socket Socket;
			internal readonly IPAddress BindAddress;
			internal readonly int Port;
			internal Thread Thread;
			internal volatile bool Stopped;

			internal UdpTransport(IPAddress bind_address, int port)
			{
				Socket = new Socket(bind_address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
				try
				{
					if (Environment.OSVersion.Platform == PlatformID.Win32NT)
					{
						// SIO_UDP_CONNRESET off: an ICMP port unreachable must not break ReceiveFrom.
						Socket.IOControl(unchecked((int)0x9800000C), new byte[4], null);
					}
					Socket.Bind(new IPEndPoint(bind_address, port));
				}
				catch
				{
					Socket.Close();
					throw;
				}
				BindAddress = bind_address;
				Port = ((IPEndPoint)Socket.LocalEndPoint).Port;
			}

			internal void Stop()
			{
				Stopped = true;
				try
				{
					Socket.Close();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Runs actions one after another per key on short-lived background threads; different
		/// keys run in parallel. A key's thread ends when its queue is empty.
		/// </summary>
		private sealed class SerialDispatcher
		{
			private readonly Dictionary<string, Queue<Action>> _Queues = new Dictionary<string, Queue<Action>>();

			internal void Enqueue(string key, Action action)
			{
				lock (_Queues)
				{
					Queue<Action> queue;
					if (_Queues.TryGetValue(key, out queue))
					{
						queue.Enqueue(action);
						return;
					}
					queue = new Queue<Action>();
					queue.Enqueue(action);
					_Queues.Add(key, queue);
				}
				Thread thread = new Thread(delegate() { _Drain(key); });
				thread.IsBackground = true;
				thread.Name = "SIP dispatch";
				thread.Start();
			}

			private void _Drain(string key)
			{
				while (true)
				{
					Action action;
					lock (_Queues)
					{
						Queue<Action> queue = _Queues[key];
						if (queue.Count == 0)
						{
							_Queues.Remove(key);
							return;
						}
						action = queue.Dequeue();
					}
					try
					{
						action();
					}
					catch (System.Exception ex)
					{
						_Log("An upper-layer handler failed: " + ex, LogDetailLevel.Error);
					}
				}
			}
		}

		/// <summary>One Via value: protocol, sent-by and parameters, in order.</summary>
		private sealed class ViaValue
		{
			internal string Protocol = "SIP/2.0/UDP";
			internal string Host = string.Empty;
			internal int Port = -1;
			private readonly List<KeyValuePair<string, string>> _Params = new List<KeyValuePair<string, string>>();

			internal static ViaValue Parse(string text)
			{
				ViaValue via = new ViaValue();
				if (string.IsNullOrEmpty(text))
				{
					return via;
				}
				string value = text.Trim();
				int semi = value.IndexOf(';');
				string head = (semi < 0 ? value : value.Substring(0, semi)).Trim();
				string rest = semi < 0 ? string.Empty : value.Substring(semi + 1);

				string sentBy = head;
				int space = head.LastIndexOfAny(new char[] { ' ', '\t' });
				if (space >= 0)
				{
					via.Protocol = head.Substring(0, space).Replace(" ", string.Empty).Replace("\t", string.Empty);
					sentBy = head.Substring(space + 1);
				}
				string portText = null;
				if (sentBy.StartsWith("["))
				{
					int close = sentBy.IndexOf(']');
					if (close < 0)
					{
						close = sentBy.Length - 1;
					}
					via.Host = sentBy.Substring(0, close + 1);
					if (close + 2 < sentBy.Length && sentBy[close + 1] == ':')
					{
						portText = sentBy.Substring(close + 2);
					}
				}
				else
				{
					int colon = sentBy.IndexOf(':');
					via.Host = colon < 0 ? sentBy : sentBy.Substring(0, colon);
					if (colon >= 0)
					{
						portText = sentBy.Substring(colon + 1);
					}
				}
				int port;
				if (portText != null && int.TryParse(portText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port))
				{
					via.Port = port;
				}

				foreach (string param in rest.Split(';'))
				{
					string p = param.Trim();
					if (p.Length == 0)
					{
						continue;
					}
					int eq = p.IndexOf('=');
					if (eq < 0)
					{
						via._Params.Add(new KeyValuePair<string, string>(p, null));
					}
					else
					{
						via._Params.Add(new KeyValuePair<string, string>(p.Substring(0, eq).Trim(), p.Substring(eq + 1).Trim()));
					}
				}
				return via;
			}

			/// <summary>The host without IPv6 brackets.</summary>
			internal string HostAddress
			{
				get { return Host.Trim('[', ']'); }
			}

			internal bool Has(string name)
			{
				return _Params.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)) >= 0;
			}

			/// <summary>The value; empty for a flag parameter; null when absent.</summary>
			internal string Get(string name)
			{
				foreach (KeyValuePair<string, string> p in _Params)
				{
					if (string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase))
					{
						return p.Value ?? string.Empty;
					}
				}
				return null;
			}

			internal void Set(string name, string value)
			{
				int index = _Params.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
				if (index >= 0)
				{
					_Params[index] = new KeyValuePair<string, string>(_Params[index].Key, value);
				}
				else
				{
					_Params.Add(new KeyValuePair<string, string>(name, value));
				}
			}

			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(Protocol).Append(' ').Append(Host);
				if (Port > 0)
				{
					sb.Append(':').Append(Port.ToString(CultureInfo.InvariantCulture));
				}
				foreach (KeyValuePair<string, string> p in _Params)
				{
					sb.Append(';').Append(p.Key);
					if (p.Value != null)
					{
						sb.Append('=').Append(p.Value);
					}
				}
				return sb.ToString();
			}
		}

		#endregion

		#region Fields

		// RFC 3261 timer values, in milliseconds.
		private const int T1 = 500;
		private const int T2 = 4000;
		private const int T4 = 5000;
		private const int TransactionTimeout = 64 * T1;		// Timers B, F, H, D (UDP) and the CANCEL limit
		private const int TickMilliseconds = 50;
		private const int MaxAuthRetries = 4;
		// Requests the upper layer never answers are forgotten after this.
		private const long UnansweredServerTxLifetime = 10 * 60 * 1000;
		// CSeq counters of Call-IDs unused for this long are dropped.
		private const long CSeqCounterLifetime = 24L * 60 * 60 * 1000;

		private static readonly RandomNumberGenerator _Random = RandomNumberGenerator.Create();

		private readonly Ape _Ape;
		private readonly object _Sync = new object();
		private readonly SerialDispatcher _Dispatcher = new SerialDispatcher();
		private readonly Dictionary<string, ClientTx> _ClientTransactions = new Dictionary<string, ClientTx>();
		private readonly Dictionary<string, ServerTx> _ServerTransactions = new Dictionary<string, ServerTx>();
		private readonly Dictionary<string, long> _SeenAcks = new Dictionary<string, long>();
		private readonly Dictionary<string, CSeqCounter> _CSeqCounters = new Dictionary<string, CSeqCounter>();
		private readonly Stopwatch _Clock = Stopwatch.StartNew();
		private readonly ManualResetEvent _StopTimer = new ManualResetEvent(false);
		private readonly Thread _TimerThread;
		private readonly byte[] _TagSalt = new byte[16];

		private UdpTransport _Transport;
		private IPAddress _LocalAddress = IPAddress.Any;
		private int _LastPort;
		private IPEndPoint _NATIPEndPoint;
		private string _UserAgent = "Ape";
		private bool _Disposed;
		private long _NextHousekeeping;
		private long _WaitCounter;

		#endregion

		/// <summary>
		/// Binds an ephemeral UDP port on all addresses; Ape later narrows this through
		/// LocalIPEndPoint.
		/// </summary>
		public SipClientTransaction(Ape ape)
		{
			if (ape == null)
			{
				throw new ArgumentNullException("ape");
			}
			_Ape = ape;
			lock (_Random)
			{
				_Random.GetBytes(_TagSalt);
			}
			_StartTransport(IPAddress.Any, 0);
			_TimerThread = new Thread(_TimerLoop);
			_TimerThread.IsBackground = true;
			_TimerThread.Name = "SIP timers";
			_TimerThread.Start();
		}

		#region Events and properties

		/// <summary>Every received request that is not a retransmission, raised per Call-ID in order.</summary>
		public event EventHandler<RequestEventArgs> RequestReceived;

		/// <summary>Received responses that no pending client transaction claims.</summary>
		public event EventHandler<ResponseEventArgs> ResponseReceived;

		/// <summary>Sent as the User-Agent header of every request that has none.</summary>
		public string UserAgent
		{
			get { return _UserAgent; }
			set { _UserAgent = value; }
		}

		/// <summary>
		/// The local address (as advertised in Via and Contact) and the bound port. Setting it
		/// rebinds the socket: port 0 takes an ephemeral port, IPAddress.Any is allowed, and with
		/// Ape.BindToAllNics the socket stays bound to all addresses while the given address is
		/// advertised.
		/// </summary>
		public IPEndPoint LocalIPEndPoint
		{
			get
			{
				lock (_Sync)
				{
					return new IPEndPoint(_LocalAddress, _CurrentPort());
				}
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				lock (_Sync)
				{
					if (_Disposed)
					{
						_LocalAddress = value.Address;
						return;
					}
					IPAddress bindAddress = value.Address;
					if (_Ape.BindToAllNics)
					{
						bindAddress = value.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
					}
					UdpTransport old = _Transport;
					if (old != null && old.BindAddress.Equals(bindAddress) && (value.Port == 0 || value.Port == old.Port))
					{
						_LocalAddress = value.Address;
						return;
					}
					if (old != null)
					{
						old.Stop();
						_Transport = null;
					}
					try
					{
						_StartTransport(bindAddress, value.Port);
					}
					catch (SocketException ex)
					{
						_Log("Cannot bind SIP to " + bindAddress + ":" + value.Port + ": " + ex.Message, LogDetailLevel.Error);
						if (old != null)
						{
							try
							{
								_StartTransport(old.BindAddress, old.Port);
							}
							catch (SocketException)
							{
							}
						}
						throw;
					}
					_LocalAddress = value.Address;
				}
			}
		}

		/// <summary>The public address seen by the server; used in Via and Contact when set.</summary>
		public IPEndPoint NATIPEndPoint
		{
			set
			{
				lock (_Sync)
				{
					_NATIPEndPoint = value;
				}
			}
		}

		#endregion

		#region Sending requests

		/// <summary>
		/// Sends a request in a new client transaction and returns its wait (an
		/// InviteTaskResponseWait for INVITE). Fills Via, CSeq (the next number of the Call-ID,
		/// or the caller's when higher), Max-Forwards and User-Agent; with a route set the
		/// Request-URI and Route come from it. An ACK is sent once, without a transaction; an ACK
		/// for a non-2xx response that the layer already sent is not sent again. 401/407 are
		/// answered once per realm with digest credentials.
		/// </summary>
		public TaskResponseWait SendRequest(Request request, RecordRoute routeSet)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			TaskResponseWait wait = request.Method == SipMethod.Invite
				? new InviteTaskResponseWait(this, request)
				: new TaskResponseWait(this, request);

			IPEndPoint destination = null;
			try
			{
				if (routeSet != null)
				{
					string target = request.Uri;
					request.Uri = routeSet.GetRequestUri(target);
					string route = routeSet.GetRoute(target);
					if (!string.IsNullOrEmpty(route))
					{
						request.Header.Set("Route", route);
					}
				}
				destination = _GetNextHop();
			}
			catch (System.Exception ex)
			{
				_Log("Cannot send " + _MethodName(request) + ": " + ex.Message, LogDetailLevel.Error);
			}

			lock (_Sync)
			{
				if (destination == null || _Disposed || _Transport == null || string.IsNullOrEmpty(request.Uri))
				{
					if (destination != null)
					{
						_Log("Not sending " + _MethodName(request) + ": the layer is closed or the request has no Request-URI.", LogDetailLevel.Error);
					}
					wait.Finish(null);
					return wait;
				}
				if (request.Method == SipMethod.Ack)
				{
					_SendAck(request, destination);
					wait.Finish(null);
					return wait;
				}
				_PrepareRequest(request, destination);
				_StartClientTransaction(request, destination, wait);
			}
			return wait;
		}

		/// <summary>
		/// Cancels a pending INVITE sent through SendRequest (the same object, or one with the
		/// same top Via branch): a CANCEL with the branch and CSeq number of the INVITE as last
		/// sent, and a Reason header. Before the first 1xx it is held back until one arrives
		/// (RFC 3261 9.1); after a final response nothing is sent.
		/// </summary>
		public void CancelInvite(Request invite, ReasonHeader reason)
		{
			if (invite == null)
			{
				return;
			}
			lock (_Sync)
			{
				if (_Disposed)
				{
					return;
				}
				ClientTx tx = _FindInviteTransaction(invite);
				if (tx == null)
				{
					_Log("No CANCEL sent: no pending INVITE transaction for Call-ID " + invite.CallID, LogDetailLevel.Debug);
					return;
				}
				if (tx.CancelRequested)
				{
					return;
				}
				tx.CancelRequested = true;
				tx.CancelReason = reason;
				if (tx.State == TxState.Proceeding)
				{
					_SendCancel(tx);
				}
				else if (tx.State == TxState.Calling)
				{
					_Log("CANCEL held back until the INVITE gets a provisional response: " + tx.CallId, LogDetailLevel.Debug);
				}
				else
				{
					_Log("No CANCEL sent: the INVITE already has its final response: " + tx.CallId, LogDetailLevel.Debug);
				}
			}
		}

		/// <summary>A CRLFCRLF keep-alive to the next hop; false when it cannot be sent.</summary>
		public bool SendEmptyPacket()
		{
			try
			{
				IPEndPoint destination = _GetNextHop();
				lock (_Sync)
				{
					if (_Disposed)
					{
						return false;
					}
					_Send(new byte[] { 13, 10, 13, 10 }, destination, null);
				}
				_Log("Keep-alive sent to " + destination, LogDetailLevel.Debug);
				return true;
			}
			catch (System.Exception ex)
			{
				_Log("Keep-alive failed: " + ex.Message, LogDetailLevel.Error);
				return false;
			}
		}

		#endregion

		#region Sending responses

		/// <summary>
		/// Sends a response to the top Via's sent-by, or to its received/rport when present
		/// (RFC 3261 18.2.2, RFC 3581). The layer remembers it as the last response of the server
		/// transaction, to answer retransmissions of the request.
		/// </summary>
		public void SendResponse(Response response)
		{
			if (response == null)
			{
				throw new ArgumentNullException("response");
			}
			lock (_Sync)
			{
				if (_Disposed)
				{
					return;
				}
				_SendResponseLocked(response, _FindServerTransaction(response));
			}
		}

		public Response SendResponse200_OK(Request request)
		{
			return _SendDialogResponse(new OK(), request);
		}

		public Response SendResponse202_Accepted(Request request)
		{
			return _SendDialogResponse(new Accepted(), request);
		}

		public Response SendResponse180_Ringing(Request request)
		{
			return _SendDialogResponse(_NewResponse(180, "Ringing"), request);
		}

		public Response SendResponse183_SessionProgress(Request request)
		{
			return _SendDialogResponse(_NewResponse(183, "Session Progress"), request);
		}

		public void SendResponse481_DoesNotExist(Request request)
		{
			SendResponse(_FillResponse(_NewResponse(481, "Call/Transaction Does Not Exist"), request));
		}

		public void SendResponse482_LoopDetected(Request request)
		{
			SendResponse(CreateResponse482_LoopDetected(request));
		}

		public void SendResponse486_BusyHere(Request request)
		{
			SendResponse(_FillResponse(_NewResponse(486, "Busy Here"), request));
		}

		public void SendResponse488_NotAcceptableHere(Request request)
		{
			SendResponse(_FillResponse(_NewResponse(488, "Not Acceptable Here"), request));
		}

		public void SendResponse501_NotImplemented(Request request)
		{
			SendResponse(_FillResponse(_NewResponse(501, "Not Implemented"), request));
		}

		#endregion

		#region Creating messages

		/// <summary>
		/// A 200 OK (of type Independentsoft.Sip.Responses.OK) copying Via, From, To, Call-ID and
		/// CSeq (and Record-Route when it may create a dialog); a missing To-tag is added.
		/// </summary>
		public Response CreateResponse200_OK(Request request)
		{
			return _FillResponse(new OK(), request);
		}

		public Response CreateResponse482_LoopDetected(Request request)
		{
			return _FillResponse(_NewResponse(482, "Loop Detected"), request);
		}

		public Response CreateResponse487_RequestTerminated(Request request)
		{
			return _FillResponse(_NewResponse(487, "Request Terminated"), request);
		}

		/// <summary>A response of the given Response type (OK, Accepted, ...) filled like CreateResponse200_OK.</summary>
		public Response CreateResponseToRequest(Type responseType, Request request)
		{
			if (responseType == null)
			{
				throw new ArgumentNullException("responseType");
			}
			Response response = Activator.CreateInstance(responseType) as Response;
			if (response == null)
			{
				throw new ArgumentException(responseType + " is not a SIP response type.", "responseType");
			}
			return _FillResponse(response, request);
		}

		/// <summary>
		/// A NOTIFY of a subscription dialog: to/from are name-addr values whose tags are set to
		/// toTag/fromTag; Subscription-State is subscriptionState, with ";expires=" the remaining
		/// seconds added when it carries no parameters and is not "terminated".
		/// </summary>
		public Request CreateRequest_Notify(string uri, string to, string toTag, string from, string fromTag, string callId,
			TimeSpan expires, string subscriptionState, string eventName, string allowEvents)
		{
			Notify notify = new Notify();
			notify.Uri = uri;

			ContactInfo toInfo = new ContactInfo(to);
			if (!string.IsNullOrEmpty(toTag))
			{
				toInfo.Tag = toTag;
			}
			notify.To = toInfo;

			ContactInfo fromInfo = new ContactInfo(from);
			if (!string.IsNullOrEmpty(fromTag))
			{
				fromInfo.Tag = fromTag;
			}
			notify.From = fromInfo;

			notify.CallID = callId;
			notify.Event = eventName;
			string state = subscriptionState;
			if (!string.IsNullOrEmpty(state) && state.IndexOf(';') < 0
				&& !string.Equals(state.Trim(), "terminated", StringComparison.OrdinalIgnoreCase))
			{
				long seconds = Math.Max(0L, (long)expires.TotalSeconds);
				state = state.Trim() + ";expires=" + seconds.ToString(CultureInfo.InvariantCulture);
			}
			notify.SubscriptionState = state;
			if (!string.IsNullOrEmpty(allowEvents))
			{
				notify.Header.Set("Allow-Events", allowEvents);
			}
			notify.Contact = CreateLocalContact();
			return notify;
		}

		/// <summary>
		/// sip:UserName@address:port of this UA: the NAT endpoint when set, else the local
		/// endpoint, or the address that routes to the next hop when bound to all addresses.
		/// </summary>
		public Contact CreateLocalContact()
		{
			IPEndPoint nat;
			IPAddress address;
			int port;
			lock (_Sync)
			{
				nat = _NATIPEndPoint;
				address = _LocalAddress;
				port = _CurrentPort();
			}
			if (nat != null)
			{
				address = nat.Address;
				port = nat.Port;
			}
			else if (_IsAny(address))
			{
				try
				{
					// Reading the next hop may make Ape choose the NIC and set LocalIPEndPoint.
					IPEndPoint nextHop = _GetNextHop();
					lock (_Sync)
					{
						address = _IsAny(_LocalAddress) ? _RouteSource(nextHop) : _LocalAddress;
						port = _CurrentPort();
					}
				}
				catch (System.Exception)
				{
					address = _FirstNicAddress();
				}
			}
			string user = _Ape.UserName;
			return new Contact("sip:" + (string.IsNullOrEmpty(user) ? string.Empty : user + "@") + _FormatHostPort(address, port));
		}

		public string GenerateUniqueCallID()
		{
			return _RandomHex(16);
		}

		public string GenerateUniqueTag()
		{
			return _RandomHex(5);
		}

		/// <summary>A branch with the RFC 3261 magic cookie z9hG4bK.</summary>
		public string GenerateUniqueBranch()
		{
			return "z9hG4bK" + _RandomHex(8);
		}

		/// <summary>
		/// A To-tag that depends only on the request's Call-ID, From-tag, CSeq number and top Via
		/// branch (and on this instance), so every retransmission of a request (and a CANCEL of
		/// an INVITE) gets the same tag in its responses.
		/// </summary>
		public string GenerateDeterministicTag(Request request)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			ContactInfo from = request.From;
			string text = request.CallID + "|" + (from == null ? string.Empty : from.Tag) + "|"
				+ _CSeqNumber(request.CSeq).ToString(CultureInfo.InvariantCulture) + "|" + GetFirstViaBranch(request.Via);
			byte[] textBytes = Encoding.UTF8.GetBytes(text);
			byte[] input = new byte[_TagSalt.Length + textBytes.Length];
			Buffer.BlockCopy(_TagSalt, 0, input, 0, _TagSalt.Length);
			Buffer.BlockCopy(textBytes, 0, input, _TagSalt.Length, textBytes.Length);
			using (MD5 md5 = MD5.Create())
			{
				return _Hex(md5.ComputeHash(input), 5);
			}
		}

		/// <summary>The branch parameter of the first value of a Via header; empty when there is none.</summary>
		public static string GetFirstViaBranch(string via)
		{
			if (string.IsNullOrEmpty(via))
			{
				return string.Empty;
			}
			int comma = via.IndexOf(',');
			string first = comma < 0 ? via : via.Substring(0, comma);
			return ViaValue.Parse(first).Get("branch") ?? string.Empty;
		}

		#endregion

		#region IDisposable

		/// <summary>Stops both threads, closes the socket and ends every pending wait with null.</summary>
		public void Dispose()
		{
			UdpTransport transport;
			lock (_Sync)
			{
				if (_Disposed)
				{
					return;
				}
				_Disposed = true;
				transport = _Transport;
				_Transport = null;
				foreach (ClientTx tx in _ClientTransactions.Values)
				{
					if (tx.Wait != null && tx.Wait.Current == tx)
					{
						tx.Wait.Finish(null);
					}
				}
				_ClientTransactions.Clear();
				_ServerTransactions.Clear();
				_SeenAcks.Clear();
			}
			_StopTimer.Set();
			if (transport != null)
			{
				transport.Stop();
				if (transport.Thread != null && transport.Thread != Thread.CurrentThread)
				{
					transport.Thread.Join(1000);
				}
			}
			if (_TimerThread != Thread.CurrentThread)
			{
				_TimerThread.Join(1000);
			}
		}

		#endregion

		#region Client transactions (under _Sync)

		private void _PrepareRequest(Request request, IPEndPoint destination)
		{
			string method = _MethodName(request);
			request.Header.Set("Via", "SIP/2.0/UDP " + _SentBy(destination) + ";branch=" + GenerateUniqueBranch() + ";rport");
			request.CSeq = _NextCSeq(request.CallID, request.CSeq).ToString(CultureInfo.InvariantCulture) + " " + method;
			_FillHeaders(request);
		}

		/// <summary>Max-Forwards and User-Agent, where the request has none yet.</summary>
		private void _FillHeaders(Request request)
		{
			if (!request.Header.Contains("Max-Forwards"))
			{
				request.Header.Set("Max-Forwards", "70");
			}
			if (!string.IsNullOrEmpty(_UserAgent) && !request.Header.Contains("User-Agent"))
			{
				request.Header.Set("User-Agent", _UserAgent);
			}
		}

		private long _NextCSeq(string callId, string current)
		{
			string key = callId ?? string.Empty;
			long given = _CSeqNumber(current);
			CSeqCounter counter;
			if (!_CSeqCounters.TryGetValue(key, out counter))
			{
				counter = new CSeqCounter();
				_CSeqCounters.Add(key, counter);
			}
			long next = given > counter.Last ? given : counter.Last + 1;
			counter.Last = next;
			counter.UsedAt = _Now();
			return next;
		}

		private void _StartClientTransaction(Request request, IPEndPoint destination, TaskResponseWait wait)
		{
			string topVia = request.Header.GetValues("Via")[0];
			ClientTx tx = new ClientTx();
			tx.Method = _MethodName(request);
			tx.IsInvite = tx.Method == "INVITE";
			tx.Key = ViaValue.Parse(topVia).Get("branch") + "|" + tx.Method;
			tx.Request = request;
			tx.Destination = destination;
			tx.Wait = wait;
			tx.Uri = request.Uri;
			tx.TopVia = topVia;
			tx.From = request.Header["From"];
			tx.To = request.Header["To"];
			tx.CallId = request.CallID;
			tx.Route = request.Header["Route"];
			tx.CSeqNumber = _CSeqNumber(request.CSeq);

			string text = request.ToString();
			tx.Data = Encoding.UTF8.GetBytes(text);
			long now = _Now();
			tx.State = TxState.Calling;
			tx.Interval = T1;
			tx.RetransmitAt = now + T1;
			tx.TimeoutAt = now + TransactionTimeout;
			_ClientTransactions[tx.Key] = tx;
			wait.Current = tx;
			if (!_SendQuietly(tx.Data, destination, text))
			{
				_RemoveClient(tx);
				wait.Finish(null);
			}
		}

		/// <summary>An ACK given by the caller: once, no transaction; remembered to answer 2xx retransmissions.</summary>
		private void _SendAck(Request ack, IPEndPoint destination)
		{
			string branch = GetFirstViaBranch(ack.Via);
			ClientTx invite;
			if (branch.Length > 0 && _ClientTransactions.TryGetValue(branch + "|INVITE", out invite) && invite.State == TxState.Completed)
			{
				_Log("ACK for the non-2xx response not sent again; the transaction layer sent it: " + ack.CallID, LogDetailLevel.Debug);
				return;
			}
			if (branch.Length == 0)
			{
				ack.Header.Set("Via", "SIP/2.0/UDP " + _SentBy(destination) + ";branch=" + GenerateUniqueBranch() + ";rport");
			}
			_FillHeaders(ack);
			string text = ack.ToString();
			byte[] data = Encoding.UTF8.GetBytes(text);
			_SendQuietly(data, destination, text);

			long number = _CSeqNumber(ack.CSeq);
			ContactInfo to = ack.To;
			string tag = to == null ? string.Empty : (to.Tag ?? string.Empty);
			foreach (ClientTx tx in _ClientTransactions.Values)
			{
				if (tx.IsInvite && tx.State == TxState.Accepted && tx.CallId == ack.CallID && tx.CSeqNumber == number)
				{
					tx.AcksFor2xx[tag] = data;
				}
			}
		}

		private ClientTx _FindInviteTransaction(Request invite)
		{
			foreach (ClientTx tx in _ClientTransactions.Values)
			{
				if (tx.IsInvite && tx.Request == invite && tx.Wait != null && tx.Wait.Current == tx)
				{
					return tx;
				}
			}
			string branch = GetFirstViaBranch(invite.Via);
			ClientTx byBranch;
			if (branch.Length > 0 && _ClientTransactions.TryGetValue(branch + "|INVITE", out byBranch))
			{
				if (byBranch.Wait != null && byBranch.Wait.Current != null && byBranch.Wait.Current.IsInvite)
				{
					return byBranch.Wait.Current;
				}
				return byBranch;
			}
			return null;
		}

		private void _SendCancel(ClientTx tx)
		{
			Request cancel = new Request();
			cancel.Method = SipMethod.Cancel;
			cancel.Uri = tx.Uri;
			cancel.Header.Set("Via", tx.TopVia);
			cancel.Header.Set("From", tx.From);
			cancel.Header.Set("To", tx.To);
			cancel.CallID = tx.CallId;
			cancel.CSeq = tx.CSeqNumber.ToString(CultureInfo.InvariantCulture) + " CANCEL";
			if (!string.IsNullOrEmpty(tx.Route))
			{
				cancel.Header.Set("Route", tx.Route);
			}
			_FillHeaders(cancel);
			if (tx.CancelReason != null)
			{
				tx.CancelReason.InsertIntoRequest(cancel);
			}
			tx.CancelSent = true;
			// Without a final response to the INVITE within 64*T1 of the CANCEL, the wait ends (RFC 3261 9.1).
			tx.TimeoutAt = _Now() + TransactionTimeout;
			_StartClientTransaction(cancel, tx.Destination, new TaskResponseWait(this, cancel));
		}

		private void _SendLayerAck(ClientTx tx, Response response)
		{
			Request ack = new Request();
			ack.Method = SipMethod.Ack;
			ack.Uri = tx.Uri;
			ack.Header.Set("Via", tx.TopVia);
			ack.Header.Set("From", tx.From);
			ack.Header.Set("To", response.Header["To"] ?? tx.To);
			ack.CallID = tx.CallId;
			ack.CSeq = tx.CSeqNumber.ToString(CultureInfo.InvariantCulture) + " ACK";
			if (!string.IsNullOrEmpty(tx.Route))
			{
				ack.Header.Set("Route", tx.Route);
			}
			_FillHeaders(ack);
			string text = ack.ToString();
			tx.Ack = Encoding.UTF8.GetBytes(text);
			_SendQuietly(tx.Ack, tx.Destination, text);
		}

		/// <summary>Returns false when the response belongs to the upper layer instead (a 2xx of another fork).</summary>
		private bool _HandleClientResponse(ClientTx tx, Response response)
		{
			int code = response.StatusCode;
			long now = _Now();
			if (tx.IsInvite)
			{
				switch (tx.State)
				{
					case TxState.Calling:
					case TxState.Proceeding:
						if (code < 200)
						{
							tx.State = TxState.Proceeding;
							tx.RetransmitAt = 0;
							if (tx.CancelRequested && !tx.CancelSent)
							{
								_SendCancel(tx);
							}
							else if (!tx.CancelSent)
							{
								// No Timer B once proceeding; a silent server still ends the wait.
								tx.TimeoutAt = now + (long)ApeConst.FinalTaskTimeoutInterval.TotalMilliseconds;
							}
							if (tx.Wait != null && tx.Wait.Current == tx)
							{
								tx.Wait.OnProvisional(response);
							}
							return true;
						}
						tx.RetransmitAt = 0;
						tx.TimeoutAt = 0;
						tx.RemoveAt = now + TransactionTimeout;
						if (code < 300)
						{
							tx.State = TxState.Accepted;
							tx.AcceptedTags.Add(_ToTag(response));
							_Finish(tx, response);
							return true;
						}
						tx.State = TxState.Completed;
						_SendLayerAck(tx, response);
						_FinishOrRetry(tx, response);
						return true;

					case TxState.Accepted:
						if (code >= 200 && code < 300)
						{
							string tag = _ToTag(response);
							if (!tx.AcceptedTags.Contains(tag))
							{
								return false;
							}
							byte[] ack;
							if (tx.AcksFor2xx.TryGetValue(tag, out ack))
							{
								_SendQuietly(ack, tx.Destination, null);
								_Log("2xx retransmission: ACK sent again for " + tx.CallId, LogDetailLevel.Debug);
							}
						}
						return true;

					case TxState.Completed:
						if (code >= 300 && tx.Ack != null)
						{
							_SendQuietly(tx.Ack, tx.Destination, null);
							_Log("Final response retransmission: ACK sent again for " + tx.CallId, LogDetailLevel.Debug);
						}
						return true;

					default:
						return true;
				}
			}

			if (tx.State == TxState.Calling || tx.State == TxState.Proceeding)
			{
				if (code < 200)
				{
					tx.State = TxState.Proceeding;
					return true;
				}
				tx.State = TxState.Completed;
				tx.RetransmitAt = 0;
				tx.TimeoutAt = 0;
				tx.RemoveAt = now + T4;
				_FinishOrRetry(tx, response);
			}
			return true;
		}

		private void _Finish(ClientTx tx, Response response)
		{
			if (tx.Wait != null && tx.Wait.Current == tx)
			{
				tx.Wait.Finish(response);
			}
		}

		private void _FinishOrRetry(ClientTx tx, Response response)
		{
			if (tx.Wait == null || tx.Wait.Current != tx)
			{
				return;
			}
			int code = response.StatusCode;
			if ((code == 401 || code == 407) && !tx.CancelRequested && _RetryWithCredentials(tx, response))
			{
				return;
			}
			tx.Wait.Finish(response);
		}

		/// <summary>
		/// Answers the Digest challenges of a 401/407 by sending the request again with a new
		/// branch, CSeq+1 and (Proxy-)Authorization. A realm already answered is not answered
		/// again unless the server says stale=true with a new nonce, so wrong credentials give
		/// the caller the second 401/407.
		/// </summary>
		private bool _RetryWithCredentials(ClientTx tx, Response response)
		{
			TaskResponseWait wait = tx.Wait;
			string user = string.IsNullOrEmpty(_Ape.AuthName) ? _Ape.UserName : _Ape.AuthName;
			if (string.IsNullOrEmpty(user) || wait.AuthRetries >= MaxAuthRetries)
			{
				return false;
			}
			string password = _Ape.Password ?? string.Empty;
			bool proxy = response.StatusCode == 407;
			string answerHeader = proxy ? "Proxy-Authorization" : "Authorization";
			Request request = wait.Request;

			bool answered = false;
			foreach (string value in response.Header.GetValues(proxy ? "Proxy-Authenticate" : "WWW-Authenticate"))
			{
				DigestChallenge challenge = DigestChallenge.Parse(value);
				if (challenge == null || !challenge.IsSupported)
				{
					continue;
				}
				string realmKey = answerHeader + "|" + challenge.Realm;
				string previousNonce;
				if (wait.AnsweredNonces.TryGetValue(realmKey, out previousNonce)
					&& !(challenge.Stale && challenge.Nonce != previousNonce))
				{
					continue;
				}
				wait.AnsweredNonces[realmKey] = challenge.Nonce;
				wait.Credentials[realmKey] = new KeyValuePair<string, string>(answerHeader,
					challenge.CreateAuthorization(user, password, tx.Method, request.Uri, _RandomHex(8)));
				answered = true;
			}
			if (!answered)
			{
				return false;
			}

			wait.AuthRetries++;
			request.Header.Set("Authorization", null);
			request.Header.Set("Proxy-Authorization", null);
			foreach (KeyValuePair<string, string> credential in wait.Credentials.Values)
			{
				request.Header.Add(credential.Key, credential.Value);
			}
			_Log(tx.Method + " challenged with " + response.StatusCode + "; sending it again with credentials of " + user, LogDetailLevel.Debug);
			_PrepareRequest(request, tx.Destination);
			_StartClientTransaction(request, tx.Destination, wait);
			return true;
		}

		private void _RemoveClient(ClientTx tx)
		{
			ClientTx current;
			if (_ClientTransactions.TryGetValue(tx.Key, out current) && current == tx)
			{
				_ClientTransactions.Remove(tx.Key);
			}
		}

		#endregion

		#region Server side (under _Sync)

		private Response _SendDialogResponse(Response response, Request request)
		{
			_FillResponse(response, request);
			string method = _CSeqMethod(request.CSeq);
			if (response.Contact == null && (method == "INVITE" || method == "SUBSCRIBE" || method == "REFER"))
			{
				response.Contact = CreateLocalContact();
			}
			SendResponse(response);
			return response;
		}

		private static Response _NewResponse(int code, string reason)
		{
			Response response = new Response();
			response.StatusCode = code;
			response.Description = reason;
			return response;
		}

		/// <summary>
		/// Copies Via (all values, in order), From, To, Call-ID and CSeq, and Record-Route for a
		/// 101-299 response to a request that may create a dialog; adds the deterministic To-tag
		/// when the To has none (not for 100).
		/// </summary>
		private Response _FillResponse(Response response, Request request)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			response.Header.Set("Via", null);
			foreach (string via in request.Header.GetValues("Via"))
			{
				response.Header.Add("Via", via);
			}
			response.Header.Set("From", request.Header["From"]);
			response.Header.Set("To", request.Header["To"]);
			response.CallID = request.CallID;
			response.CSeq = request.CSeq;

			int code = response.StatusCode;
			string method = _CSeqMethod(request.CSeq);
			if (code > 100 && code < 300
				&& (method == "INVITE" || method == "SUBSCRIBE" || method == "REFER" || method == "NOTIFY"))
			{
				foreach (string recordRoute in request.Header.GetValues("Record-Route"))
				{
					response.Header.Add("Record-Route", recordRoute);
				}
			}
			if (code > 100)
			{
				ContactInfo to = response.To;
				if (to != null && string.IsNullOrEmpty(to.Tag))
				{
					to.Tag = GenerateDeterministicTag(request);
					response.To = to;
				}
			}
			return response;
		}

		private void _SendResponseLocked(Response response, ServerTx st)
		{
			if (response.Header.GetValues("Via").Length == 0)
			{
				if (st == null)
				{
					_Log("Response " + response.StatusCode + " not sent: it has no Via and matches no received request (Call-ID "
						+ response.CallID + ", CSeq " + response.CSeq + ").", LogDetailLevel.Error);
					return;
				}
				foreach (string via in st.Vias)
				{
					response.Header.Add("Via", via);
				}
				_Log("Response " + response.StatusCode + " had no Via; copied from the request " + st.CSeq, LogDetailLevel.Debug);
			}
			if (string.IsNullOrEmpty(response.CallID) && st != null)
			{
				response.CallID = st.CallId;
			}

			IPEndPoint destination;
			try
			{
				destination = _ResponseDestination(ViaValue.Parse(response.Header.GetValues("Via")[0]));
			}
			catch (System.Exception ex)
			{
				_Log("Response " + response.StatusCode + " not sent: " + ex.Message, LogDetailLevel.Error);
				return;
			}
			string text = response.ToString();
			byte[] data = Encoding.UTF8.GetBytes(text);
			_SendQuietly(data, destination, text);
			if (st != null)
			{
				_RecordResponse(st, response.StatusCode, data, destination);
			}
		}

		private void _RecordResponse(ServerTx st, int code, byte[] data, IPEndPoint destination)
		{
			if (st.LastStatus >= 200 && code < 200)
			{
				return;
			}
			long now = _Now();
			st.LastResponse = data;
			st.ResponseDestination = destination;
			st.LastStatus = code;
			if (code >= 200)
			{
				if (st.RemoveAt == 0)
				{
					st.RemoveAt = now + TransactionTimeout;
				}
				// Timer G: a non-2xx final response to INVITE is resent until its ACK.
				if (st.Method == "INVITE" && code >= 300 && !st.Acked && st.GiveUpAt == 0)
				{
					st.Interval = T1;
					st.RetransmitAt = now + T1;
					st.GiveUpAt = now + TransactionTimeout;
				}
			}
		}

		private ServerTx _FindServerTransaction(Response response)
		{
			string[] vias = response.Header.GetValues("Via");
			ServerTx st;
			if (vias.Length > 0)
			{
				ContactInfo from = response.From;
				string key = _ServerKey(ViaValue.Parse(vias[0]), _CSeqMethod(response.CSeq), response.CallID, response.CSeq,
					from == null ? null : from.Tag);
				if (_ServerTransactions.TryGetValue(key, out st))
				{
					return st;
				}
			}
			long number = _CSeqNumber(response.CSeq);
			string method = _CSeqMethod(response.CSeq);
			foreach (ServerTx candidate in _ServerTransactions.Values)
			{
				if (candidate.CallId == response.CallID && _CSeqNumber(candidate.CSeq) == number && _CSeqMethod(candidate.CSeq) == method)
				{
					return candidate;
				}
			}
			return null;
		}

		private static string _ServerKey(ViaValue top, string method, string callId, string cseq, string fromTag)
		{
			string branch = top.Get("branch") ?? string.Empty;
			string sentBy = top.Host.ToLowerInvariant() + ":" + top.Port.ToString(CultureInfo.InvariantCulture);
			if (branch.StartsWith("z9hG4bK", StringComparison.Ordinal))
			{
				return branch + "|" + sentBy + "|" + method;
			}
			// RFC 2543 peers: no usable branch.
			return "2543|" + callId + "|" + _CSeqNumber(cseq).ToString(CultureInfo.InvariantCulture) + "|" + fromTag + "|"
				+ sentBy + "|" + branch + "|" + method;
		}

		/// <summary>RFC 3261 18.2.2 with RFC 3581: maddr, else received, else sent-by; rport when given.</summary>
		private IPEndPoint _ResponseDestination(ViaValue top)
		{
			string maddr = top.Get("maddr");
			string host = !string.IsNullOrEmpty(maddr) ? maddr : (!string.IsNullOrEmpty(top.Get("received")) ? top.Get("received") : top.HostAddress);
			int port = top.Port > 0 ? top.Port : 5060;
			int rport;
			if (string.IsNullOrEmpty(maddr) && int.TryParse(top.Get("rport"), NumberStyles.None, CultureInfo.InvariantCulture, out rport) && rport > 0)
			{
				port = rport;
			}
			return new IPEndPoint(_ResolveHost(host), port);
		}

		#endregion

		#region Receiving

		private void _ReceiveLoop(UdpTransport transport)
		{
			byte[] buffer = new byte[65535];
			while (!transport.Stopped)
			{
				try
				{
					if (!transport.Socket.Poll(250000, SelectMode.SelectRead))
					{
						continue;
					}
					EndPoint remote = new IPEndPoint(transport.BindAddress.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
					int length = transport.Socket.ReceiveFrom(buffer, ref remote);
					if (length > 0)
					{
						_OnDatagram(Encoding.UTF8.GetString(buffer, 0, length), (IPEndPoint)remote);
					}
				}
				catch (ObjectDisposedException)
				{
					break;
				}
				catch (SocketException ex)
				{
					if (transport.Stopped)
					{
						break;
					}
					if (ex.SocketErrorCode != SocketError.ConnectionReset)
					{
						_Log("SIP receive failed: " + ex.Message, LogDetailLevel.Error);
						Thread.Sleep(10);
					}
				}
				catch (System.Exception ex)
				{
					_Log("SIP message handling failed: " + ex, LogDetailLevel.Error);
				}
			}
		}

		private void _OnDatagram(string text, IPEndPoint source)
		{
			if (text.Trim().Length == 0)
			{
				return;		// CRLF keep-alive
			}
			Message message;
			try
			{
				message = Message.Parse(text);
			}
			catch (FormatException ex)
			{
				_Log("Unparsable datagram from " + source + " dropped: " + ex.Message, LogDetailLevel.Debug);
				return;
			}
			_Log("SIP message received from " + source + ":\r\n" + text, LogDetailLevel.Extended);
			Response response = message as Response;
			if (response != null)
			{
				_OnResponseReceived(response);
			}
			else
			{
				_OnRequestReceived((Request)message, source);
			}
		}

		private void _OnResponseReceived(Response response)
		{
			string branch = GetFirstViaBranch(response.Via);
			bool claimed = false;
			lock (_Sync)
			{
				if (_Disposed)
				{
					return;
				}
				ClientTx tx;
				if (branch.Length > 0 && _ClientTransactions.TryGetValue(branch + "|" + _CSeqMethod(response.CSeq), out tx))
				{
					claimed = _HandleClientResponse(tx, response);
				}
			}
			if (!claimed)
			{
				_Dispatcher.Enqueue("call:" + response.CallID, delegate { _RaiseResponse(response); });
			}
		}

		private void _OnRequestReceived(Request request, IPEndPoint source)
		{
			string[] vias = request.Header.GetValues("Via");
			if (vias.Length == 0)
			{
				_Log("Request without Via from " + source + " dropped.", LogDetailLevel.Debug);
				return;
			}
			ViaValue top = ViaValue.Parse(vias[0]);
			_StampSource(top, source);
			vias[0] = top.ToString();
			request.Header.Set("Via", string.Join(", ", vias));

			string method = _MethodName(request);
			ContactInfo from = request.From;
			string fromTag = from == null ? null : from.Tag;
			bool raise = true;
			lock (_Sync)
			{
				if (_Disposed)
				{
					return;
				}
				long now = _Now();
				ServerTx invite;
				if (method == "ACK")
				{
					if (_ServerTransactions.TryGetValue(_ServerKey(top, "INVITE", request.CallID, request.CSeq, fromTag), out invite)
						&& invite.LastStatus >= 300)
					{
						invite.Acked = true;
						invite.RetransmitAt = 0;
					}
					ContactInfo to = request.To;
					string ackKey = top.Get("branch") + "|" + request.CallID + "|" + request.CSeq + "|" + (to == null ? null : to.Tag);
					if (_SeenAcks.ContainsKey(ackKey))
					{
						raise = false;
					}
					else
					{
						_SeenAcks[ackKey] = now + TransactionTimeout;
					}
				}
				else
				{
					string key = _ServerKey(top, method, request.CallID, request.CSeq, fromTag);
					ServerTx st;
					if (_ServerTransactions.TryGetValue(key, out st))
					{
						raise = false;
						if (st.LastResponse != null)
						{
							_SendQuietly(st.LastResponse, st.ResponseDestination, null);
							_Log("Retransmitted " + method + " answered with the last response " + st.LastStatus, LogDetailLevel.Debug);
						}
					}
					else
					{
						st = new ServerTx();
						st.Method = method;
						st.CallId = request.CallID;
						st.CSeq = request.CSeq;
						st.Vias = request.Header.GetValues("Via");
						st.CreatedAt = now;
						_ServerTransactions[key] = st;
						if (method == "INVITE")
						{
							_SendResponseLocked(_FillResponse(_NewResponse(100, "Trying"), request), st);
						}
						else if (method == "CANCEL")
						{
							// RFC 3261 9.2: no INVITE to cancel gives 481; an INVITE already answered
							// finally gives 200 with no effect on it. Either way the upper layer is not bothered.
							bool found = _ServerTransactions.TryGetValue(_ServerKey(top, "INVITE", request.CallID, request.CSeq, fromTag), out invite);
							if (!found)
							{
								raise = false;
								_SendResponseLocked(_FillResponse(_NewResponse(481, "Call/Transaction Does Not Exist"), request), st);
							}
							else if (invite.LastStatus >= 200)
							{
								raise = false;
								_SendResponseLocked(_FillResponse(new OK(), request), st);
							}
						}
					}
				}
			}
			if (raise)
			{
				_Dispatcher.Enqueue("call:" + request.CallID, delegate { _RaiseRequest(request); });
			}
		}

		/// <summary>RFC 3261 18.2.1 and RFC 3581: received when the source differs, rport value when asked.</summary>
		private static void _StampSource(ViaValue top, IPEndPoint source)
		{
			IPAddress address = source.Address;
			if (address.IsIPv4MappedToIPv6)
			{
				address = address.MapToIPv4();
			}
			string ip = address.ToString();
			if (top.Has("rport") && string.IsNullOrEmpty(top.Get("rport")))
			{
				top.Set("rport", source.Port.ToString(CultureInfo.InvariantCulture));
				top.Set("received", ip);
			}
			else if (!string.Equals(top.HostAddress, ip, StringComparison.OrdinalIgnoreCase))
			{
				top.Set("received", ip);
			}
		}

		private void _RaiseRequest(Request request)
		{
			EventHandler<RequestEventArgs> handler = RequestReceived;
			if (handler != null)
			{
				handler(this, new RequestEventArgs(request));
			}
		}

		private void _RaiseResponse(Response response)
		{
			EventHandler<ResponseEventArgs> handler = ResponseReceived;
			if (handler != null)
			{
				handler(this, new ResponseEventArgs(response));
			}
		}

		#endregion

		#region Timers

		private void _TimerLoop()
		{
			while (!_StopTimer.WaitOne(TickMilliseconds))
			{
				try
				{
					lock (_Sync)
					{
						if (!_Disposed)
						{
							_Tick();
						}
					}
				}
				catch (System.Exception ex)
				{
					_Log("SIP timer failed: " + ex, LogDetailLevel.Error);
				}
			}
		}

		private void _Tick()
		{
			long now = _Now();
			if (_ClientTransactions.Count > 0)
			{
				foreach (ClientTx tx in new List<ClientTx>(_ClientTransactions.Values))
				{
					_TickClient(tx, now);
				}
			}
			if (_ServerTransactions.Count > 0)
			{
				foreach (KeyValuePair<string, ServerTx> entry in new List<KeyValuePair<string, ServerTx>>(_ServerTransactions))
				{
					_TickServer(entry.Key, entry.Value, now);
				}
			}
			if (now >= _NextHousekeeping)
			{
				_NextHousekeeping = now + 1000;
				foreach (KeyValuePair<string, long> ack in new List<KeyValuePair<string, long>>(_SeenAcks))
				{
					if (now >= ack.Value)
					{
						_SeenAcks.Remove(ack.Key);
					}
				}
				foreach (KeyValuePair<string, CSeqCounter> counter in new List<KeyValuePair<string, CSeqCounter>>(_CSeqCounters))
				{
					if (now - counter.Value.UsedAt > CSeqCounterLifetime)
					{
						_CSeqCounters.Remove(counter.Key);
					}
				}
			}
		}

		private void _TickClient(ClientTx tx, long now)
		{
			if (tx.RemoveAt > 0 && now >= tx.RemoveAt)
			{
				tx.State = TxState.Terminated;
				_RemoveClient(tx);
				return;
			}
			if (tx.TimeoutAt > 0 && now >= tx.TimeoutAt)
			{
				_Log(tx.Method + " transaction timed out without a final response: " + tx.CallId, LogDetailLevel.Debug);
				tx.State = TxState.Terminated;
				_RemoveClient(tx);
				_Finish(tx, null);
				return;
			}
			if (tx.RetransmitAt > 0 && now >= tx.RetransmitAt)
			{
				_SendQuietly(tx.Data, tx.Destination, null);
				_Log(tx.Method + " retransmitted after " + tx.Interval + " ms: " + tx.CallId, LogDetailLevel.Debug);
				if (tx.IsInvite)
				{
					tx.Interval *= 2;		// Timer A
				}
				else
				{
					tx.Interval = tx.State == TxState.Proceeding ? T2 : Math.Min(tx.Interval * 2, T2);		// Timer E
				}
				tx.RetransmitAt = now + tx.Interval;
			}
		}

		private void _TickServer(string key, ServerTx st, long now)
		{
			if ((st.RemoveAt > 0 && now >= st.RemoveAt) || (st.RemoveAt == 0 && now - st.CreatedAt > UnansweredServerTxLifetime))
			{
				_ServerTransactions.Remove(key);
				return;
			}
			if (st.RetransmitAt > 0 && now >= st.RetransmitAt)
			{
				if (st.Acked || now >= st.GiveUpAt)
				{
					st.RetransmitAt = 0;
					return;
				}
				_SendQuietly(st.LastResponse, st.ResponseDestination, null);
				st.Interval = Math.Min(st.Interval * 2, T2);		// Timer G
				st.RetransmitAt = now + st.Interval;
			}
		}

		#endregion

		#region Transport and addresses

		private void _StartTransport(IPAddress bind_address, int port)
		{
			UdpTransport transport = new UdpTransport(bind_address, port);
			Thread thread = new Thread(delegate() { _ReceiveLoop(transport); });
			thread.IsBackground = true;
			thread.Name = "SIP receive " + transport.Port;
			transport.Thread = thread;
			_Transport = transport;
			_LastPort = transport.Port;
			thread.Start();
			_Log("SIP bound to " + bind_address + ":" + transport.Port, LogDetailLevel.Debug);
		}

		private int _CurrentPort()
		{
			return _Transport != null ? _Transport.Port : _LastPort;
		}

		private void _Send(byte[] data, IPEndPoint destination, string text)
		{
			UdpTransport transport = _Transport;
			if (transport == null)
			{
				throw new InvalidOperationException("The SIP socket is closed.");
			}
			transport.Socket.SendTo(data, destination);
			if (text != null)
			{
				_Log("SIP message sent to " + destination + ":\r\n" + text, LogDetailLevel.Extended);
			}
		}

		private bool _SendQuietly(byte[] data, IPEndPoint destination, string text)
		{
			try
			{
				_Send(data, destination, text);
				return true;
			}
			catch (System.Exception ex)
			{
				_Log("Sending to " + destination + " failed: " + ex.Message, LogDetailLevel.Error);
				return false;
			}
		}

		/// <summary>Ape.Proxy, else Ape.AdHocSIPProxy, else Ape.SIPServer:Ape.RemotePort. Not under _Sync: Ape may rebind.</summary>
		private IPEndPoint _GetNextHop()
		{
			string proxy = _Ape.Proxy;
			if (!string.IsNullOrEmpty(proxy))
			{
				return _ResolveHostPort(proxy, _Ape.UnresolvedRemotePort);
			}
			IPEndPoint adHoc = _Ape.AdHocSIPProxy;
			if (adHoc != null)
			{
				return adHoc;
			}
			string server = _Ape.SIPServer;
			if (string.IsNullOrEmpty(server))
			{
				throw new InvalidUdpDestination("No SIP server is configured.");
			}
			return _ResolveHostPort(server, _Ape.RemotePort);
		}

		/// <summary>Accepts host, host:port, [v6]:port and sip: URIs.</summary>
		private IPEndPoint _ResolveHostPort(string text, int default_port)
		{
			string s = text.Trim().TrimStart('<');
			if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
			{
				s = s.Substring(4);
			}
			int end = s.IndexOfAny(new char[] { ';', '>', '?' });
			if (end >= 0)
			{
				s = s.Substring(0, end);
			}
			int at = s.LastIndexOf('@');
			if (at >= 0)
			{
				s = s.Substring(at + 1);
			}
			string host = s;
			string portText = null;
			if (s.StartsWith("["))
			{
				int close = s.IndexOf(']');
				if (close > 0)
				{
					host = s.Substring(1, close - 1);
					if (close + 2 < s.Length && s[close + 1] == ':')
					{
						portText = s.Substring(close + 2);
					}
				}
			}
			else
			{
				int colon = s.IndexOf(':');
				if (colon >= 0 && colon == s.LastIndexOf(':'))
				{
					host = s.Substring(0, colon);
					portText = s.Substring(colon + 1);
				}
			}
			int port = default_port > 0 ? default_port : 5060;
			int parsed;
			if (portText != null && int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) && parsed > 0)
			{
				port = parsed;
			}
			return new IPEndPoint(_ResolveHost(host), port);
		}

		/// <summary>A literal address needs no lookup; a name goes through CachedDns.</summary>
		private IPAddress _ResolveHost(string host)
		{
			IPAddress address;
			if (!IPAddress.TryParse(host, out address))
			{
				IPAddress local;
				lock (_Sync)
				{
					local = _LocalAddress;
				}
				address = CachedDns.GetHostEntry(host, local);
			}
			if (address == null || address.Equals(IPAddress.None) || _IsAny(address))
			{
				throw new InvalidUdpDestination("Cannot resolve the SIP host \"" + host + "\".");
			}
			return address;
		}

		/// <summary>host:port for Via: the NAT endpoint, else the local one (routed address when bound to all).</summary>
		private string _SentBy(IPEndPoint destination)
		{
			if (_NATIPEndPoint != null)
			{
				return _FormatHostPort(_NATIPEndPoint.Address, _NATIPEndPoint.Port);
			}
			IPAddress address = _IsAny(_LocalAddress) ? _RouteSource(destination) : _LocalAddress;
			return _FormatHostPort(address, _CurrentPort());
		}

		/// <summary>The local address the system would send from to reach destination (a UDP connect sends nothing).</summary>
		private static IPAddress _RouteSource(IPEndPoint destination)
		{
			try
			{
				using (Socket probe = new Socket(destination.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
				{
					probe.Connect(destination);
					return ((IPEndPoint)probe.LocalEndPoint).Address;
				}
			}
			catch (System.Exception)
			{
				return _FirstNicAddress();
			}
		}

		private static IPAddress _FirstNicAddress()
		{
			try
			{
				foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					{
						continue;
					}
					foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
					{
						if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
						{
							return unicast.Address;
						}
					}
				}
			}
			catch (System.Exception)
			{
			}
			return IPAddress.Loopback;
		}

		private static bool _IsAny(IPAddress address)
		{
			return address == null || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);
		}

		private static string _FormatHostPort(IPAddress address, int port)
		{
			string host = address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString();
			return host + ":" + port.ToString(CultureInfo.InvariantCulture);
		}

		#endregion

		#region Small helpers

		private long _Now()
		{
			return _Clock.ElapsedMilliseconds;
		}

		private long _NextWaitId()
		{
			return Interlocked.Increment(ref _WaitCounter);
		}

		private static string _MethodName(Request request)
		{
			// The request line of the message model starts with the method's token.
			string line = request.StartLine();
			int space = line.IndexOf(' ');
			return space > 0 ? line.Substring(0, space) : "UNKNOWN";
		}

		private static string _CSeqMethod(string cseq)
		{
			if (string.IsNullOrEmpty(cseq))
			{
				return null;
			}
			string[] parts = cseq.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			return parts.Length > 1 ? parts[1].ToUpperInvariant() : null;
		}

		private static long _CSeqNumber(string cseq)
		{
			if (string.IsNullOrEmpty(cseq))
			{
				return 0;
			}
			string[] parts = cseq.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			long number;
			if (parts.Length > 0 && long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out number))
			{
				return number;
			}
			return 0;
		}

		private static string _ToTag(Response response)
		{
			ContactInfo to = response.To;
			return to == null ? string.Empty : (to.Tag ?? string.Empty);
		}

		private static string _RandomHex(int bytes)
		{
			byte[] buffer = new byte[bytes];
			lock (_Random)
			{
				_Random.GetBytes(buffer);
			}
			return _Hex(buffer, bytes);
		}

		private static string _Hex(byte[] bytes, int count)
		{
			StringBuilder sb = new StringBuilder(count * 2);
			for (int i = 0; i < count && i < bytes.Length; i++)
			{
				sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}

		private static void _Log(string message, LogDetailLevel level)
		{
			if (level == LogDetailLevel.Error)
			{
				ApplicationLog<ApeLogCategories>.WriteEntry(message, level, ApeLogCategories.SipTransactionLayer, 0, EventLogEntryType.Error);
			}
			else
			{
				ApplicationLog<ApeLogCategories>.WriteEntry(message, level, ApeLogCategories.SipTransactionLayer);
			}
		}

		#endregion
	}
}
