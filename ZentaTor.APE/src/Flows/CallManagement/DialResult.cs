using System.Runtime.InteropServices;

namespace ZentaTor.APE.Flows.CallManagement
{
	/// <summary>
	///dial results
	/// </summary>
    [ComVisible( true )]
	public enum DialResult
	{
		/// <summary>
		/// Outgoind call is cofirmed
		/// </summary>
		Ok,
		
		/// <summary>
		/// temporarily unavailable
		/// </summary>
		TemporarilyUnavailable,
		
		/// <summary>
		/// busy
		/// </summary>
		Busy,
		
		/// <summary>
		/// operation timeout
		/// </summary>
		TimedOut,
		
		/// <summary>
		/// operation is not permitted in contemporary call state
		/// </summary>
		WrongState,
		
		/// <summary>
		/// operation is asynchronous
		/// </summary>
		AsynchronousCallResult,
		
		/// <summary>
		/// operation can not be finished due to RTP ports are busy
		/// </summary>
		NoAvailableMediaPort,

        /// <summary>
        /// Media terminal cannot find a proper codec for the session.
        /// </summary>
        CodecError,

        /// <summary>
        /// Certain system expressions (the maximum number of connections, etc.) are not fulfilled.
        /// </summary>
        SystemIsBusy
	}
}
