using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using Independentsoft.Sip;
using Independentsoft.Sip.Responses;
using System.Timers;
using Timer = System.Timers.Timer;
using ZentaTor.ThreadingClassLibrary;
using ZentaTor.APE.Misc;
using ZentaTor.APE.SipTransactionLayer;
using ZentaTor.APE.Flows;
using ZentaTor.LogUtils;

namespace ZentaTor.APE.MessageTransportModel
{
	/// <returns>True = handled, False otherwise</returns>
	public delegate bool SipRequestEventHandler( Request request );

	/// <returns>True = handled, False otherwise</returns>
	public delegate bool SipResponseEventHandler( Response response );

	/// <summary>
	/// This class dispatches the underlying SIP stack's SIP messages received to the "upper layer".
	/// This SIP Message Dispatcher works in a multithreading manner ("multithreaded ape-server process").
	/// </summary>
	public class SipMessageDispatcher : IDisposable
	{
		/// <summary>
		/// SharedList presumably guards concurrent add/remove; handlers iterate over a copy so
		/// changes during dispatch do not disturb the loop.
		/// </summary>
		private SharedList<SipRequestEventHandler> _RequestHandlerList = new SharedList<SipRequestEventHandler>();
		private SharedList<SipResponseEventHandler> _ResponseHandlerList = new SharedList<SipResponseEventHandler>();

		/// <summary>
		/// Queued callbacks are drained by _SenderThread; a null pop ends the thread.
		/// </summary>
		private SyncQueue<CallbackCapsule> _SenderQueue;
		private Thread _SenderThread;

		private ManualResetEvent _TerminationEvent = new ManualResetEvent( false );

		private SipClientTransaction _SipClient;


		/// <summary>
		/// Upcall functions will be invoked when SIP requests are received.
		/// Null handlers are ignored.
		/// </summary>
		public event SipRequestEventHandler SipRequestReceived
		{
			add
			{
				if( value != null )
					_RequestHandlerList.Add( value );
			}
			remove
			{
				_RequestHandlerList.Remove( value );
			}
		}

		/// <summary>
		/// Upcall functions will be invoked when SIP responses are received.
		/// Null handlers are ignored.
		/// </summary>
		public event SipResponseEventHandler SipResponseReceived
		{
			add
			{
				if( value != null )
					_ResponseHandlerList.Add( value );
			}
			remove
			{
				_ResponseHandlerList.Remove( value );
			}
		}

		private void _SipClient_ReceiveResponse( object sender, ResponseEventArgs e )
		{
			List<SipResponseEventHandler> handlers = _ResponseHandlerList.Copy();

			bool return_value = false;

			foreach( SipResponseEventHandler handler in handlers )
			{
				// The || short-circuits: once a handler returns true, later handlers are not
				// called. Registration order therefore decides priority.
				return_value = return_value || handler( e.Response );
			}

			// The fallback runs only when no handler claimed the message.
			if( !return_value && SipResponseHandlerNotFound != null )
				SipResponseHandlerNotFound( e.Response );
		}

		private void _SipClient_ReceiveRequest( object sender, RequestEventArgs e )
		{
			List<SipRequestEventHandler> handlers = _RequestHandlerList.Copy();

			bool return_value = false;

			foreach( SipRequestEventHandler handler in handlers )
			{
				return_value = return_value || handler( e.Request );
			}

			if( !return_value && SipRequestHandlerNotFound != null )
				SipRequestHandlerNotFound( e.Request );
		}

		/// <summary>
		/// Creates the instance.
		/// </summary>
		public SipMessageDispatcher( SipClientTransaction sip_client )
		{
			_SipClient = sip_client;
			_SipClient.RequestReceived += new EventHandler<RequestEventArgs>( _SipClient_ReceiveRequest );
			_SipClient.ResponseReceived += new EventHandler<ResponseEventArgs>( _SipClient_ReceiveResponse );

			// The queue shares the termination event, so setting it in Dispose presumably makes
			// PopFront return null and stops the thread.
			_SenderQueue = new SyncQueue<CallbackCapsule>( _TerminationEvent );
			_SenderThread = new Thread( new ThreadStart( this._SenderThreadProc ) );
			_SenderThread.Start();
		}

		private void _SenderThreadProc()
		{
			ApplicationLog<ApeLogCategories>.WriteEntry( "SipMessageDispatcher thread started.\nThread #: " + Thread.CurrentThread.ManagedThreadId, LogDetailLevel.Extended, ApeLogCategories.SessionManagement );

			while( true )
			{
				//We have to release the memory used by the request instances after sending.
				//In cases of heavy traffic (e.g. REGISTERs) dozen memory could stuck this way.
				CallbackCapsule capsule = _SenderQueue.PopFront();
				if( capsule == null )
					break;

				// Each callback runs on the thread pool, so callbacks may run concurrently and out
				// of order. The short sleep holds the pool thread briefly after each one.
				ThreadPool.QueueUserWorkItem( state => { capsule.InvokeMainCallback(); Thread.Sleep( 5 ); } );
			}

			ApplicationLog<ApeLogCategories>.WriteEntry( "SipMessageDispatcher thread stopped.\nThread #: " + Thread.CurrentThread.ManagedThreadId, LogDetailLevel.Extended, ApeLogCategories.SessionManagement );
		}

		/// <summary>
		/// Upcall functions will be invoked when SIP requests are received, and no one handeld them.
		/// Leave it null to avoid useless upcalls.
		/// </summary>
		public event SipRequestEventHandler SipRequestHandlerNotFound;

		/// <summary>
		/// Upcall functions will be invoked when SIP responses are received, and no one handeld them.
		/// Leave it null to avoid useless upcalls.
		/// </summary>
		public event SipResponseEventHandler SipResponseHandlerNotFound;

		public void Dispose()
		{
			//Unhook delegates
			if( _SipClient != null )
			{
				// A new delegate over the same method compares equal, so this removes the handlers
				// added in the constructor.
				_SipClient.RequestReceived -= new EventHandler<RequestEventArgs>( _SipClient_ReceiveRequest );
				_SipClient.ResponseReceived -= new EventHandler<ResponseEventArgs>( _SipClient_ReceiveResponse );
			}

			//Stop threads
			_TerminationEvent.Set();
		}

		public SyncQueue<CallbackCapsule> SenderQueue
		{
			get { return _SenderQueue; }
		}
	}
}
