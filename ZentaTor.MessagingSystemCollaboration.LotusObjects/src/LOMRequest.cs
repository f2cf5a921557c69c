/*
 * Pairs a delegate with its arguments so a call can be stored and run later with Invoke.
 */
namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    public class LOMRequest
    {
        private LOMRequestDelegate _Processor;
        private object[] _Params;

        public object[] Params { get { return _Params; } }

        public LOMRequest(LOMRequestDelegate processor, params object[] parameters)
        {
            _Processor = processor;
            _Params = parameters;
        }

        public void Invoke()
        {
            // The whole argument array is passed to the delegate as a single argument.
            _Processor(_Params);
        }

        
    }
}
