#region Using Directives

using System.Diagnostics;

#endregion

namespace ZentaTor.MessagingSystemCollaboration
{
    /// <summary>
    /// Routes trace output to the Windows event log under a fixed source name, swallowing any
    /// failure so logging can never throw into callers.
    /// </summary>
    internal class ApplicationLogTraceListener : TraceListener
    {
        #region Private Fields

        /// <summary>
        /// Created with the instance, so every listener built by ContentManager opens its own event
        /// log writer.
        /// </summary>
        private EventLogTraceListener _internalLister = new EventLogTraceListener("ZentaTor Applications");

        #endregion

        #region TraceListener Members

        public override void Write(string message)
        {
            try
            {
                _internalLister.Write(message);
            }
            catch
            {
                // we shoud never let application crush because of write failure, do nothing
            }
        }

        public override void WriteLine(string message)
        {
            try
            {
                _internalLister.WriteLine(message);
            }
            catch
            {
                // we shoud never let application crush because of write failure, do nothing
            }
        }

        #endregion
    }
}
