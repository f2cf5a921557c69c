// Stand-in for the DnDns library (not served by any registry): the answer records ZentaTorAPE
// reads. Only SRV and A records are modelled; the caller ignores every other kind.
namespace DnDns.Records
{
    public interface IDnsRecord
    {
    }

    public class SrvRecord : IDnsRecord
    {
        internal SrvRecord(ushort priority, ushort weight, ushort port, string hostName)
        {
            Priority = priority;
            Weight = weight;
            Port = port;
            HostName = hostName;
        }

        public ushort Priority { get; }
        public ushort Weight { get; }
        public ushort Port { get; }

        /// <summary>The target as an absolute name with its trailing dot, e.g. "sip1.example.com.".</summary>
        public string HostName { get; }
    }

    public class ARecord : IDnsRecord
    {
        internal ARecord(string hostAddress)
        {
            HostAddress = hostAddress;
        }

        /// <summary>The IPv4 address in dotted form, e.g. "192.0.2.10".</summary>
        public string HostAddress { get; }
    }
}
