using System;

namespace ZentaTor.APE.Exception
{
    /// <summary>
    /// Fully qualified because, inside this namespace, the bare name Exception means the namespace.
    /// </summary>
    public class ApeException: System.Exception
    {
        public ApeException(string message) : base(message) {}
        /// <summary>
        /// Keeps the causing exception as InnerException.
        /// </summary>
        public ApeException(string message, System.Exception inner_exception) : base(message, inner_exception) { }
    }
}
