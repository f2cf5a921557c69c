// Stand-in for the DnDns library (not served by any registry): the query type and class enums
// ZentaTorAPE calls, valued as on the wire (RFC 1035, RFC 2782).
namespace DnDns.Enums
{
    public enum NsType
    {
        A = 1,
        SRV = 33
    }

    public enum NsClass
    {
        INET = 1
    }
}
