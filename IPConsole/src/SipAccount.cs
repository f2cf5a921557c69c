using ZentaTor.PhoneEasyTelephonyEngine.Telephony;

namespace ZentaTor.IPConsole
{
    /// <summary>
    /// The SIP account read from the settings file; Pete reads it once, in Initialize.
    /// </summary>
    internal class SipAccount : ISipCredentials
    {
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string DomainName { get; set; }
        public string Password { get; set; }
        public string Proxy { get; set; }
        public ushort RemotePort { get; set; }
    }
}
