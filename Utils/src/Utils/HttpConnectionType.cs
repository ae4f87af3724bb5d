/*
 * Declares four named enum values, numbered zero through three by default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Utils
{
    public enum HttpConnectionType
    {
        IpV4,
        IpV6,
        SocksV4,
        SocksV6
    }
}
