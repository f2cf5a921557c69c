// Plain stand-in for AddinExpress.Outlook's SecurityManager, which silences Outlook's security
// prompts (a host program; not served), written from the callers in
// ZentaTor.MessagingSystemCollaboration.OutlookObjects (OutlookDispatcher). The Outlook stand-in never prompts, so
// this one does nothing and only keeps the flag it is given.
using System;

namespace AddinExpress.Outlook
{
    public class SecurityManager : IDisposable
    {
        public bool DisableOOMWarnings { get; set; }

        public void ConnectTo(object outlook)
        {
        }

        public void Dispose()
        {
        }
    }
}
