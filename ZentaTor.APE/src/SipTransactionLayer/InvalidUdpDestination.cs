using System;

namespace ZentaTor.APE.SipTransactionLayer
{
	/// <summary>
	/// Summary description for InvalidUdpDestination.
	/// </summary>
	public class InvalidUdpDestination : ApplicationException
	{
		/// <summary>
		/// Only passes the message through; no inner exception can be attached with this
		/// constructor.
		/// </summary>
		public InvalidUdpDestination( string message ) : base( message )
		{
		}
	}
}
