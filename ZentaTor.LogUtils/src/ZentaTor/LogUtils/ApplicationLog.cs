/*
 * Writes entries to the Windows event log "ZentaTor Applications", filtered by a detail level.
 * Each closed type ApplicationLog<T> has its own static state, so each category enum T gets its
 * own level and its own EventLog. The static constructor runs once per T. It takes the source name
 * from the entry assembly, or from the process main module, or from the calling or executing
 * assembly. It then registers that source if it is missing and opens the log. WriteEntry drops
 * messages by level and passes the category to the event log as a short category number.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace ZentaTor.LogUtils
{
    /// <summary>
    /// The aliases share values with the three base levels, so the filter in WriteEntry only ever
    /// sees 0, 1 or 2.
    /// </summary>
    public enum LogDetailLevel
    {
        None    = 0, /* Log NOTHING */
        Basic   = 1, /* Log ERRORS, WARNINGS and INFORMATION */
        Extended= 2, /* Log all */

        // Names the callers use; each is one of the three levels above.
        Minimal = Basic,
        Normal = Basic,
        Info = Basic,
        Level1 = Basic,
        Critical = Basic,
        Error = Basic,
        Problem = Basic,
        Major = Basic,
        Medium = Basic,
        ExternalMessage = Basic,
        Level2 = Extended,
        Debug = Extended,
        Debug_3 = Extended,
        Details = Extended,
        DetailedSummary = Extended,
        Verbose = Extended,
        High = Extended,
        Exceptional = Extended,
    };

    /// <summary>
    /// A boxed T must unbox to short: an Int16 enum or a short. Any other T throws
    /// InvalidCastException from WriteEntry, outside its try block.
    /// </summary>
    public class ApplicationLog<T> where T : struct
    {
        static LogDetailLevel   _LogLevel = LogDetailLevel.Basic;
        /// <summary>
        /// Stays null if an exception occurs before the log is opened, and WriteEntry then drops
        /// every message.
        /// </summary>
        static EventLog         _EventLog = null;

        static ApplicationLog()
        {
            ValidateGenericType();
            Initialize();
        }
        static void Initialize()
        {
            string module_name = null;

            Assembly assm = Assembly.GetEntryAssembly();
            if (assm == null)
            {
                // This is a non-managed application.
                //
                if (Process.GetCurrentProcess().MainModule != null)
                    module_name = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName).ToLower();
            }

            // Check if at this point module_name has not been
            // assigned to. This could occur if managed application 
            // is calling root log for write entries.
            //
            if (String.IsNullOrEmpty(module_name))
            {
                if (assm == null)
                    assm = Assembly.GetCallingAssembly();
                if (assm == null)
                    assm = Assembly.GetExecutingAssembly();

                module_name = Path.GetFileName(assm.CodeBase).ToLower();
            }

            // Register event source
            //
            try
            {
                bool created = false;

                // Any exception from registering or opening the source is swallowed below. If it
                // comes before _EventLog is assigned, logging is silently off for this T.
                if (!EventLog.SourceExists(module_name))
                {
                    EventSourceCreationData creation_data = new EventSourceCreationData(module_name, "ZentaTor Applications");

                    // This will automatically install the log if it does not exist.
                    EventLog.CreateEventSource(creation_data);
                    created = true;
                }

                _EventLog = new EventLog("ZentaTor Applications");
                _EventLog.Source = module_name;

                // If source was created set the overflow policy
                // and the maximum log size
                if (created)
                {
                    // Applied only when this process created the source, so existing log settings
                    // are kept; 5120 KB is 5 MB.
                    _EventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
                    _EventLog.MaximumKilobytes = 5120;
                }
            }
            catch
            {
            }
        }
        static void ValidateGenericType()
        {
        }
        /// <summary>
        /// Changes the level for every caller that uses the same T.
        /// </summary>
        public static void SetLogLevel ( LogDetailLevel level )
        {
            _LogLevel = level;
        }
        public static LogDetailLevel LogLevel
        {
            get
            {
                return _LogLevel;
            }
            set
            {
                SetLogLevel(value);
            }
        }
        public static void WriteEntry(string message, LogDetailLevel level, T category, int event_id = 0, EventLogEntryType message_type = EventLogEntryType.Information)
        {
            // A message is written only when its level equals the current level, or when the
            // current level is Extended. With _LogLevel Basic, a Debug message is dropped and an
            // Error message is written; with Extended, both are written.
            if (String.IsNullOrEmpty(message) || _LogLevel == LogDetailLevel.None || _EventLog == null || level != _LogLevel && _LogLevel != LogDetailLevel.Extended )
                return;

            // Boxing and then unboxing lets an Int16 enum T become its underlying short.
            short cat = (short) (object) category;

            try
            {
                _EventLog.WriteEntry ( message, message_type, event_id, cat );
            }
            catch ( Exception ex )
            {
                System.Diagnostics.Trace.TraceError ("Could not write to event log: " + ex.Message );
            }
        }
    }
}
