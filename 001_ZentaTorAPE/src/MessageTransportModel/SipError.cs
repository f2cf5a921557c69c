using Independentsoft.Sip;

namespace ZentaTor.APE.MessageTransportModel
{
    /// <summary>
    /// Each handler returns a bool to whoever raises it for the given message.
    /// </summary>
    public delegate bool SipRequestEventHandler( Request request );
    public delegate bool SipResponseEventHandler( Response response );
}
