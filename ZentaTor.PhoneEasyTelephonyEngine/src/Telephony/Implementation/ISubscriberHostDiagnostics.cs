

namespace ZentaTor.PhoneEasyTelephonyEngine.Telephony.Implementation
{
    // Description:
    //     Allows the underlying call to be interrogated etc 
    // Scope:
    //     Private
    // Thread:
    //     Any
    // Remoting: 
    //     No
    public interface ISubscriberHostDiagnostics
    {
        /// <summary>
        /// Returns the call state as readable text for diagnostics.
        /// </summary>
        string GetStateSnapshotAsText();
    }
}
