/*
 * Declares the callback raised when a keypad tone arrives, with its timings.
 */
using ZentaTor.APE.Flows.CallManagement;

namespace ZentaTor.APE.RealTimeProtocol
{
	public delegate void DTMFReceivedCallback( DTMF dtmf, int on_time, int off_time );
}
