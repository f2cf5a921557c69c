/*
 * Event-argument wrappers for one SIP Response or Request. Their constructors are internal to the
 * assembly, so outside code can only read the wrapped message through its property.
 */
using System;

using Independentsoft.Sip;

using ZentaTor.APE.SipTransactionLayer;


namespace ZentaTor.APE.SipTransactionLayer
{
	public class ResponseEventArgs : EventArgs
	{
		protected Response _response;

		internal ResponseEventArgs(Response response)
		{
			_response = response;
		}


		public Response Response
		{
			get { return _response; }
		}
	}


	public class RequestEventArgs : EventArgs
	{
		protected Request _request;

		internal RequestEventArgs(Request request)
		{
			_request = request;
		}


		public Request Request
		{
			get { return _request; }
		}
	}
}
