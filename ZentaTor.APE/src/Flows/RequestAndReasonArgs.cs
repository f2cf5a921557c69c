/*
 * Extends RequestArgs with a ReasonHeader: the request goes to the base constructor, and Reason
 * exposes the header read-only.
 */
using Independentsoft.Sip;

using ZentaTor.APE.SipTransactionLayer;
using ZentaTor.APE.Misc;


namespace ZentaTor.APE.Flows
{
	internal class RequestAndReasonArgs : RequestArgs
	{
		private ReasonHeader _reason;


		public ReasonHeader Reason
		{
			get { return _reason; }
		}


		public RequestAndReasonArgs(Request request, ReasonHeader reason) : base(request)
		{
			_reason = reason;
		}		
	}
}
