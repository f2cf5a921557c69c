/*
 * Resolves SIP server addresses over DNS by sending SRV and A queries to a given DNS server
 * through one static DnsQueryRequest shared by every call. For SRV, one record of the lowest
 * priority is picked at random by weight. Its host name is made fully qualified, and the address
 * is taken from an IP literal or a follow-up A query. Each public method swallows failures and
 * returns IPAddress.Any, an Any:0 endpoint or an empty string instead.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using DnDns.Enums;
using DnDns.Query;
using DnDns.Records;

namespace ZentaTor.APE.Misc.Networking
{
	public class DnsResolver
	{
		private static DnsQueryRequest _Request = new DnsQueryRequest();

		/// <summary>
		/// Keeps only SRV records of the lowest priority seen, resetting the list and weight total
		/// whenever a lower one appears. It then draws a number below the weight total and walks
		/// the running sum. Example: weights 10 and 30 give a draw of 0 to 39; 0-9 picks the first
		/// record, 10-39 the second. A zero-weight record is taken as soon as it is reached; no SRV
		/// record gives null.
		/// </summary>
		private static SrvRecord ChooseBestFirstSrvRecord( IDnsRecord[] srvRecords )
		{
			SrvRecord ret = null;
			List<SrvRecord> srvs = new List<SrvRecord>();
			int lowestPriority = int.MaxValue;
			int totWeight = 0;
			if( srvRecords != null )
			{
				foreach( IDnsRecord rec in srvRecords )
				{
					SrvRecord srv = rec as SrvRecord;
					if( srv != null )
					{
						if( srv.Priority < lowestPriority )
						{
							srvs.Clear();
							totWeight = 0;
							lowestPriority = srv.Priority;
						}
						if( srv.Priority == lowestPriority )
						{
							srvs.Add( srv );
							totWeight += srv.Weight;
						}
					}
				}
			}

			Random rnd = new Random();
			int rnd_value = rnd.Next( totWeight );
			int weightAccumulator = 0;
			foreach( SrvRecord srv in srvs )
			{
				if( rnd_value < weightAccumulator + srv.Weight || srv.Weight == 0 )
				{
					ret = srv;
					break;
				}
				weightAccumulator += srv.Weight;
			}
			return ret;
		}

		/// <param name="queriedDomain">The domain queried (given for composing the host name).</param>
		private static IPEndPoint _GetAddrFromDnsQueryResponse( string queriedDomain, DnsQueryResponse response, IPAddress gateway_or_dns )
		{
			IPEndPoint ret = new IPEndPoint( IPAddress.Any, 0 );
			if( response.Answers != null && response.Answers.Length > 0 )
			{
				SrvRecord srvRecord = ChooseBestFirstSrvRecord( response.Answers );

				if( srvRecord != null )
				{
					string hostName = srvRecord.HostName;
					if( !string.IsNullOrEmpty( hostName ) )
					{
						// A trailing dot marks an absolute name and is stripped; otherwise the
						// queried domain is appended, so sip1 under example.com becomes
						// sip1.example.com.
						if( hostName.EndsWith( "." ) )
						{
							hostName = hostName.Substring( 0, hostName.Length - 1 );
						}
						else
						{
							hostName = hostName + '.' + queriedDomain;
						}
					}
					ret.Port = srvRecord.Port;

					try
					{
						ret.Address = IPAddress.Parse( hostName );
					}
					catch
					{
						try
						{
							ret.Address = ResolveA( hostName, gateway_or_dns );
						}
						catch
						{ }
					}
				}

				// Also serves A queries: there no SRV record is found, and an A record as the
				// first answer sets the address, leaving the port 0.
				ARecord a_record = response.Answers[0] as ARecord;
				if( a_record != null )
				{
					try
					{
						ret.Address = IPAddress.Parse( a_record.HostAddress );
					}
					catch
					{ }
				}
			}
			return ret;
		}

		public static IPEndPoint ResolveSrv( string domain_name, IPAddress gateway_or_dns )
		{
			try
			{
				DnsQueryResponse response = _Request.Resolve( gateway_or_dns.ToString(), "_sip._udp." + domain_name, NsType.SRV, NsClass.INET, ProtocolType.Udp );
				return _GetAddrFromDnsQueryResponse( domain_name, response, gateway_or_dns );
			}
			catch
			{
				return new IPEndPoint( IPAddress.Any, 0 );
			}
		}


		/// <summary>
		/// Returns the host name of the record ChooseBestFirstSrvRecord picks, or an empty string.
		/// </summary>
		public static string ResolveSrvHost( string domain_name, IPAddress gateway_or_dns )
		{
			string ret = string.Empty;
			try
			{
				DnsQueryResponse response = _Request.Resolve( gateway_or_dns.ToString(), "_sip._udp." + domain_name, NsType.SRV, NsClass.INET, ProtocolType.Udp );
				if( response.Answers != null && response.Answers.Length > 0 )
				{
					SrvRecord first_available = ChooseBestFirstSrvRecord( response.Answers );
					if( first_available != null )
					{
						ret = first_available.HostName;
					}

					if( !string.IsNullOrEmpty( ret ) )
					{ //aligning the value
						if( ret.EndsWith( "." ) )
						{
							ret = ret.Substring( 0, ret.Length - 1 );
						}
						else
						{
							ret = ret + '.' + domain_name;
						}
					}
				}
			}
			catch
			{
			}

			return ret;
		}


		public static IPAddress ResolveA( string domain_name, IPAddress gateway_or_dns )
		{
			try
			{
				DnsQueryResponse response = _Request.Resolve( gateway_or_dns.ToString(), domain_name, NsType.A, NsClass.INET, ProtocolType.Udp );
				return _GetAddrFromDnsQueryResponse( domain_name, response, gateway_or_dns ).Address;
			}
			catch
			{
				return IPAddress.Any;
			}
		}
	}
}
