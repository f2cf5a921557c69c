/*
 * Resolves host names to addresses, SRV endpoints and SRV host names through a DNS server chosen
 * per local network interface, and keeps each successful answer in static, process-wide caches
 * keyed by name and interface. The server for an interface is found by matching its address among
 * the machine's unicast addresses and taking that adapter's first DNS server, else its first
 * gateway, else FallbackDnsServer; a found server is cached too. Failed lookups are not stored, so
 * they are retried on the next call. Each dictionary has its own lock held only around single
 * reads and writes, so two threads may resolve the same name at the same time; ClearCache empties
 * all four.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using ZentaTor.APE.Misc.Networking;

namespace ZentaTor.APE.SipTransactionLayer
{
    public class CachedDns
    {
        private static Dictionary<string, IPAddress> _ACache = new Dictionary<string, IPAddress>();
        private static Dictionary<string, IPEndPoint> _SrvCache = new Dictionary<string, IPEndPoint>();
        private static Dictionary<string, string> _SrvHostCache = new Dictionary<string, string>();
        /// <summary>
        /// Maps a local interface address to the DNS server or gateway found for it; only found
        /// values are stored.
        /// </summary>
        private static Dictionary<IPAddress, IPAddress> _gatewayOrDns = new Dictionary<IPAddress, IPAddress>();

        /// <summary>
        /// The DNS server asked when the interface names none; the host program may set it.
        /// </summary>
        public static IPAddress FallbackDnsServer = IPAddress.Parse("255.255.255.0");

        /// <summary>
        /// When the SRV answer carries IPAddress.Any as its address, the host name is resolved with
        /// ResolveDns and written into the same endpoint, keeping the port from the SRV lookup;
        /// that address may come back as None.
        /// </summary>
        private static IPEndPoint ResolveSrvDns(string hostName, IPAddress networkInterface)
        {
            IPAddress dnsServer = ResolveGatewayOrDnsFromInterface(networkInterface);

            // With no DNS server or gateway known for the interface, the query goes to the
            // FallbackDnsServer.
            if (dnsServer == IPAddress.None)
                dnsServer = FallbackDnsServer;

            IPEndPoint result = DnsResolver.ResolveSrv(hostName, dnsServer);

            if(result.Address == IPAddress.Any)
                result.Address  = ResolveDns(hostName, networkInterface);

            return result;
        }

        /// <summary>
        /// Asks the interface's DNS server for an A record; if that yields Any, the system resolver
        /// is tried and its first address taken, and None is returned when it gives no address or
        /// throws.
        /// </summary>
        private static IPAddress ResolveDns(string hostNameOrAddress, IPAddress networkInterface)
        {
            IPAddress dnsServer = ResolveGatewayOrDnsFromInterface(networkInterface);

            if (dnsServer == IPAddress.None)
                dnsServer = FallbackDnsServer;

            IPAddress result = DnsResolver.ResolveA(hostNameOrAddress, dnsServer);

            if(result == IPAddress.Any)
            {
                try
                {
                    IPHostEntry entry = Dns.GetHostEntry(hostNameOrAddress);
                    if (entry.AddressList.Length > 0)
                        result = entry.AddressList[0];
                    else
                        result = IPAddress.None;
                }
                catch
                {
                    result = IPAddress.None;
                }
            }

            return result;
        }

        /// <summary>
        /// A miss that finds nothing returns None and stores nothing, so each later call scans all
        /// adapters again.
        /// </summary>
        private static IPAddress ResolveGatewayOrDnsFromInterface(IPAddress networkInterface)
        {
            IPAddress dnsOrGateway;
            bool found;
            lock (_gatewayOrDns)
                found = _gatewayOrDns.TryGetValue(networkInterface, out dnsOrGateway);
            if (found == false)
            {
                dnsOrGateway = IPAddress.None;
                foreach (NetworkInterface networkInterfaceInfo in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (IPAddressInformation unicastIpInfo in networkInterfaceInfo.GetIPProperties().UnicastAddresses)
                    {
                        IPAddress ip = unicastIpInfo.Address;

                        // Loopback addresses are skipped, so a loopback interface address never
                        // matches and always ends in None.
                        if (IPAddress.IsLoopback(ip) == false)
                        {
                            // Only the adapter owning this exact address is used; its first DNS
                            // address wins over its first gateway.
                            if (ip.Equals(networkInterface))
                            {
                                IPAddressCollection dnsAddresses = networkInterfaceInfo.GetIPProperties().DnsAddresses;
                                if (dnsAddresses.Count > 0)
                                {
                                    dnsOrGateway = dnsAddresses[0];
                                }
                                else
                                {
                                    GatewayIPAddressInformationCollection gatewayAddresses = networkInterfaceInfo.GetIPProperties().GatewayAddresses;
                                    if (gatewayAddresses.Count > 0)
                                    {
                                        dnsOrGateway = gatewayAddresses[0].Address;
                                    }
                                }

                                if (dnsOrGateway.Equals(IPAddress.None) == false)
                                    break;
                            }
                        }
                    }

                    // Together with the inner break this stops the scan at the first adapter that
                    // gave a server or gateway.
                    if (dnsOrGateway.Equals(IPAddress.None) == false)
                        break;
                }

                if (dnsOrGateway.Equals(IPAddress.None) == false)
                {
                    lock (_gatewayOrDns)
                        _gatewayOrDns[networkInterface] = dnsOrGateway;
                }
            }

            return dnsOrGateway;
        }

        /// <summary>
        /// Gets information about the host.
        /// </summary>
        /// <param name="hostNameOrAddress">DNS host name or <B>IP</B> address.</param>
        /// <param name="networkInterface">Network interface address used for making DNS query.</param>
        public static IPAddress GetHostEntry(string hostNameOrAddress, IPAddress networkInterface)
        {
            // Normalising first makes " Host.Example" and "host.example" share one cache entry; a
            // null name throws here.
            hostNameOrAddress = hostNameOrAddress.Trim().ToLowerInvariant();

            IPAddress ip;
            try
            {
                // A literal IP is returned at once, with no cache or DNS; any other text throws
                // and takes the name path below.
                ip = IPAddress.Parse(hostNameOrAddress);
            }
            catch
            {
                // Reads and writes both take the cache lock.
                bool found;
                lock (_ACache)
                    found = _ACache.TryGetValue(hostNameOrAddress + '-' + networkInterface, out ip);
                if (!found)
                {
                    ip = ResolveDns(hostNameOrAddress, networkInterface);

                    // None marks a failed lookup, which is not cached.
                    if (ip != IPAddress.None)
                    {
                        lock (_ACache)
                            _ACache[hostNameOrAddress + '-' + networkInterface] = ip;
                    }
                }
            }

            return ip;
        }

        /// <summary>
        /// Gets service information about the host.
        /// </summary>
        /// <param name="hostName">DNS host name.</param>
        /// <param name="networkInterface">Network interface address used for making DNS query.</param>
        public static IPEndPoint GetServiceEntry(string hostName, IPAddress networkInterface)
        {
            hostName = hostName.Trim().ToLowerInvariant();

            // A literal address yields an endpoint with port 0.
            IPEndPoint iep = new IPEndPoint(IPAddress.None, 0);
            try
            {
                iep.Address = IPAddress.Parse(hostName);
            }
            catch
            {
                bool found;
                lock (_SrvCache)
                    found = _SrvCache.TryGetValue(hostName + '-' + networkInterface, out iep);
                if (!found)
                {
                    iep = ResolveSrvDns(hostName, networkInterface);

                    // An endpoint whose address is None is not cached, so the SRV lookup is
                    // repeated next time.
                    if (iep.Address != IPAddress.None)
                    {
                        lock (_SrvCache)
                            _SrvCache[hostName + '-' + networkInterface] = iep;
                    }
                }
            }
            return iep;
        }

        /// <summary>
        /// Returns the SRV target host name, or null for a literal address; unlike the lookups
        /// above, the name is neither trimmed nor lowercased, so its cache key uses the text
        /// exactly as given, and null or empty results are not cached.
        /// </summary>
        public static string GetServiceHost(string hostName, IPAddress networkInterface)
        {
            string serviceHost;
            IPAddress literal;
            // A literal address has no SRV record to ask for.
            if (IPAddress.TryParse(hostName, out literal))
                return null;
            bool found;
            lock (_SrvHostCache)
                found = _SrvHostCache.TryGetValue(hostName + '-' + networkInterface, out serviceHost);
            if (!found)
            {
                IPAddress dnsOrGateway = ResolveGatewayOrDnsFromInterface(networkInterface);

                if (dnsOrGateway == IPAddress.None)
                    dnsOrGateway = FallbackDnsServer;

                serviceHost = DnsResolver.ResolveSrvHost(hostName, dnsOrGateway);

                if (!String.IsNullOrEmpty(serviceHost))
                {
                    lock (_SrvHostCache)
                        _SrvHostCache[hostName + '-' + networkInterface] = serviceHost;
                }
            }

            return serviceHost;
        }

        /// <summary>
        /// Clears DNS cahces.
        /// </summary>
        public static void ClearCache()
        {
            // Each cache is cleared under its own lock in turn, so a lookup running meanwhile can
            // refill one already cleared; clearing _gatewayOrDns makes the next lookup scan the
            // adapters again.
            lock (_ACache)
                _ACache.Clear();

            lock (_SrvCache)
                _SrvCache.Clear();

            lock (_SrvHostCache)
                _SrvHostCache.Clear();

            lock (_gatewayOrDns)
                _gatewayOrDns.Clear();
        }
    }
}
