/*
 * Lets callers test whether a SIP request or response meets some condition.
 */
using Independentsoft.Sip;

namespace ZentaTor.APE.Flows
{
    public interface ISipMessageSelectionCriterion
    {
        bool IsMet( Request request );
        bool IsMet( Response response );
    }
}
