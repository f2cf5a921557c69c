// Stand-in for the DnDns library (not served by any registry): the query members ZentaTorAPE
// calls, handing on to DnsClient.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using DnDns.Enums;
using DnDns.Records;
using DnsClient;
using Wire = DnsClient.Protocol;

namespace DnDns.Query
{
    public class DnsQueryRequest
    {
        /// <summary>
        /// Asks dnsServer (an IP literal such as IPAddress.ToString() gives, IPv4 or IPv6, no
        /// port) on port 53, and no other server, over UDP or TCP as protocol says, without
        /// caching. A timeout or network failure throws; an error rcode or an empty answer comes
        /// back as a response with no answers. Safe to call from several threads at once.
        /// </summary>
        public DnsQueryResponse Resolve(string dnsServer, string name, NsType queryType, NsClass queryClass, ProtocolType protocol)
        {
            if (protocol != ProtocolType.Udp && protocol != ProtocolType.Tcp)
            {
                throw new NotSupportedException("Only UDP and TCP are supported, not " + protocol + ".");
            }
            IPAddress server;
            if (dnsServer == null || !IPAddress.TryParse(dnsServer, out server))
            {
                throw new ArgumentException("The DNS server must be an IP address: '" + dnsServer + "'.", nameof(dnsServer));
            }
            var options = new LookupClientOptions(new NameServer(server, 53))
            {
                AutoResolveNameServers = false,
                UseCache = false,
                UseTcpOnly = protocol == ProtocolType.Tcp,
                UseTcpFallback = false,
                ThrowDnsErrors = false
            };
            var client = new LookupClient(options);
            IDnsQueryResponse result = client.Query(new DnsQuestion(name, (QueryType)queryType, (QueryClass)queryClass));

            var answers = new List<IDnsRecord>();
            foreach (Wire.DnsResourceRecord record in result.Answers)
            {
                var srv = record as Wire.SrvRecord;
                var a = record as Wire.ARecord;
                if (srv != null)
                {
                    answers.Add(new SrvRecord(srv.Priority, srv.Weight, srv.Port, srv.Target.Value));
                }
                else if (a != null)
                {
                    answers.Add(new ARecord(a.Address.ToString()));
                }
            }
            return new DnsQueryResponse(answers.ToArray());
        }
    }

    public class DnsQueryResponse
    {
        internal DnsQueryResponse(IDnsRecord[] answers)
        {
            Answers = answers;
        }

        /// <summary>The SRV and A records of the answer section in order (never null); others are left out.</summary>
        public IDnsRecord[] Answers { get; }
    }
}
