using Independentsoft.Sip;
using ZentaTor.APE.Flows;

namespace ZentaTor.APE.Misc
{
    /// <summary>
    /// A SIP failure response, or an equivalent made locally, with the dialog it ended.
    /// </summary>
    public class SipError
    {
        public readonly int StatusCode;
        public readonly string Message;
        public readonly SipDialog Dialog;

        public SipError(int statusCode, string message, SipDialog dialog)
        {
            StatusCode = statusCode;
            Message = message;
            Dialog = dialog;
        }

        public SipError(Response response, SipDialog dialog)
            : this(response.StatusCode, response.StatusCode + " " + response.Description, dialog)
        {
        }
    }
}
