/*
 * Declares SIP request and response handlers; only the response handler returns a bool.
 */
namespace ZentaTor.APE.Misc
{
    public delegate void ProcessRequestEventHandler( Independentsoft.Sip.Request request );
    public delegate bool ProcessResponseEventHandler( Independentsoft.Sip.Response response );
}
