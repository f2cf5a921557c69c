/*
 * An InstallUtil installer that registers or removes an event source in the "ZentaTor
 * Applications" log. The category strings come from a DLL or EXE named by /Resource. Install and
 * Uninstall both read /Resource and /Source through ObtainAndVerifyParams, set the Log, Source and
 * category properties, and then pass on to EventLogInstaller. Install first uses Win32Resource to
 * check that the file has a message table and takes CategoryCount from it. After a committed
 * installation, a handler sets the log's size and overflow policy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;

namespace ZentaTor.LogUtils
{
    /// <summary>
    /// Lets InstallUtil find and run this installer in the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class ApplicationLogInstaller : EventLogInstaller
    {
        private const string resource_param = "Resource";
        private const string source_param   = "Source";

        public ApplicationLogInstaller()
            : base()
        {
            this.Committed += new System.Configuration.Install.InstallEventHandler(ApplicationLogInstaller_Committed);
        }
        /// <summary>
        /// Runs after the installation commits and resets the size and overflow policy every time,
        /// even for an existing log: 25600 KB, which is 25 MB, overwriting as needed.
        /// </summary>
        void ApplicationLogInstaller_Committed(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            // The sender is this installer, so Log holds the name set in Install.
            EventLogInstaller Installer = (EventLogInstaller)sender;
            string log = Installer.Log;

            if (System.Diagnostics.EventLog.Exists(log))
            {
                using (System.Diagnostics.EventLog event_log = new System.Diagnostics.EventLog(log))
                {
                    event_log.MaximumKilobytes = 25600;
                    event_log.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
                }
            }
        }

        /// <summary>
        /// A /Resource given with a value must name an existing file, and an empty value fails only
        /// when required. An empty /Source takes the lowercased file name of the resource, so
        /// /Resource=C:\bin\MyApp.exe gives "myapp.exe". A missing source throws only when required
        /// and there is no resource to name it after.
        /// </summary>
        private void ObtainAndVerifyParams(bool requireResource, bool requireSource, out string resource, out string source)
        {
            resource = "";
            source = "";

            if (Context.Parameters.ContainsKey(resource_param))
            {
                resource = Context.Parameters[resource_param];
                if (requireResource && String.IsNullOrEmpty(resource))
                    throw new ZentaTorLogInstallerException("Resource parameter must be assigned!");
                if (!String.IsNullOrEmpty(resource) && !System.IO.File.Exists(resource))
                    throw new ZentaTorLogInstallerException("Resource file '" + resource + "' could not be found!");
            }
            else 
            {
                if (requireResource)
                    throw new ZentaTorLogInstallerException("Could not find Resource parameter!");
            }

            if (Context.Parameters.ContainsKey(source_param))
                source = Context.Parameters[source_param];

            if (String.IsNullOrEmpty(source))
            {
                if (!String.IsNullOrEmpty(resource))
                    source = System.IO.Path.GetFileName(resource).ToLower();
                else
                {
                    if (requireSource)
                        throw new ZentaTorLogInstallerException("Could not find source parameter!");
                }
            }
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            string resource;
            string source;

            // A resource is required here; the source may come from the resource file name.
            ObtainAndVerifyParams(true, false, out resource, out source);

            // Verify resource contains a message table.
            //
            int category_count;
            // 1033 is US English, the language the generated mc file's "Language=English" compiles
            // to. Any exception falls back to a count of 33 so the install continues.
            try
            {
                Win32Resources.Win32Resource win32res = new Win32Resources.Win32Resource(resource);
                category_count = win32res.MessageTableCount(1033);
            }
            catch (Exception)
            {
                // Could not find message table.
                category_count = 33;
            }
            // A file that fails to load or has no English message table gives -1 and stops the
            // install here.
            if (category_count <= 0)
                throw new ZentaTorLogInstallerException("Resource does not contain a message table for the Event Log (or language number is different)");

            Log = "ZentaTor Applications";
            Source = source;
            CategoryCount = category_count;
            // A full path is stored so the category file resolves whatever the current folder is
            // when the log is viewed.
            CategoryResourceFile = System.IO.Path.GetFullPath(resource);

            base.Install(stateSaver);
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            string resource;
            string source;

            // For removal the source name is needed, but the resource is optional.
            ObtainAndVerifyParams(false, true, out resource, out source);

            Log = "ZentaTor Applications";
            Source = source;
            if (!String.IsNullOrEmpty(resource))
                CategoryResourceFile = System.IO.Path.GetFullPath(resource);

            base.Uninstall(savedState);
        }

        /// <summary>
        /// Text that InstallUtil shows when asked for help.
        /// </summary>
        public override string HelpText
        {
            get
            {
                string help_text =
                    "*******************LogUtils.exe*******************\n\n" +
                    "Description: the assembly contains the ZentaTor log\n" +
                    "installer. The installer registers a specified log\n" +
                    "source with the category strings in the sepcified DLL\n" +
                    "or EXE. Note it does NOT take a copy of the DLL/EXE.\n\n" +
                    "Usage:\n\n" +
                    " InstallUtil.exe [? help]\n" +
                    "      [/Source=MyApp.exe /Resource=MyApp.exe.categories.dll LogUtils.exe]\n\n" +
                    "\t/? or /help - display this help\n" +
                    "\t/Source - log source name (e.g. application name)\n" +
                    "\t/Resource - a DLL or EXE that contains categories.\n" +
                    "\t            Run LogUtils.exe for more information on\n" +
                    "\t            resource category DLLs/EXEs.\n\n" +
                    "*******************LogUtils.exe*******************\n\n";

                return help_text;
            }
        }
    }

    /// <summary>
    /// Thrown by parameter checks and the message table check to stop an install or uninstall with
    /// a message.
    /// </summary>
    public class ZentaTorLogInstallerException : Exception
    {
        public ZentaTorLogInstallerException(string message)
            : base(message)
        { }
    }
}
