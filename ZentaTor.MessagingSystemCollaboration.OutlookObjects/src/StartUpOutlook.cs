/*
 * Starts Outlook from the constructor when no process named OUTLOOK exists, and exposes the
 * outcome through the read-only Status property. If Outlook is already running, the status is set
 * explicitly. On a Win32 failure, the native error code is cast into the status enum.
 */
using System.Diagnostics;
using System.ComponentModel;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    public class StartUpOutlook
    {
        #region private Fields
        /// <summary>
        /// Nothing assigns this after a successful launch, so it keeps its default of 0, which
        /// reads as OutlookIsRunning.
        /// </summary>
        private StartUpOutlookStatus _Status;
        #endregion
        #region private mrthods

        private void _StartUpOutlook()
        {
            try
            {
                Process[] processes = Process.GetProcessesByName("OUTLOOK");
                if (processes.Length == 0)
                {
                    Process prcStart = new Process();
                    prcStart.StartInfo.FileName = "Outlook.exe";
                    prcStart.Start();
                    prcStart.WaitForInputIdle();
                }
                else
                {
                    _Status = StartUpOutlookStatus.OutlookIsRunning;
                }
            }
            catch (Win32Exception caught)
            {
                // A missing Outlook.exe gives native code 2, which reads as OutlookIsNotInstalled.
                // Codes other than 0, 2 and 5 are stored as values with no named member.
                _Status = (StartUpOutlookStatus)caught.NativeErrorCode;
            }
        }

        #endregion
        #region public enums
        public enum StartUpOutlookStatus
        {
            //
            // Summary:
            //     Outlook is Running
            OutlookIsRunning = 0x0,
            //
            // Summary:
            //     Outlook is not Installed
            OutlookIsNotInstalled = 0x2,
            //
            // Summary:
            //     We can't have access to this system...
            AccessDenied = 0x5,
        }

        #endregion
        #region public properties

        public StartUpOutlookStatus Status
        {
            get { return this._Status; }
        }

        #endregion
        public StartUpOutlook()
        {
            _StartUpOutlook();
        }
    }
}
