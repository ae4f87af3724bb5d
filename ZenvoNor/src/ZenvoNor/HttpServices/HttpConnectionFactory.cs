/*
 * Builds the web API's HTTP connection from config. It is either a direct IPv4 or IPv6 socket, or
 * the same two routed through a SOCKS proxy on the local machine, and the https flag is passed
 * through in each case.
 */
using System;
using Ata = Belsavan;
using Utils = Utils.Locales;
using AtrHttp = Belsavan.HttpClient;

namespace ZenvoNor.HttpServices
{
    internal static class HttpConnectionFactory
    {
        public static AtrHttp.HttpConnection Create(bool https, Utils.HttpConnectionConfig config)
        {
            switch (config.HttpConnectionType)
            {
                // The single SocketTimeoutMs setting is passed for both timeout arguments.
                case global::Utils.HttpConnectionType.IpV4:
                    return AtrHttp.HttpConnection.CreateBasicIPv4(https, config.SocketTimeoutMs, config.SocketTimeoutMs);
                    
                case global::Utils.HttpConnectionType.IpV6:
                    return AtrHttp.HttpConnection.CreateBasicIPv6(https, config.SocketTimeoutMs, config.SocketTimeoutMs);

                case global::Utils.HttpConnectionType.SocksV4:
                    return AtrHttp.HttpConnection.CreateUnixSocksIPv4(https, "127.0.0.1", config.SocksProxyPort, config.SocketTimeoutMs, config.SocketTimeoutMs);

                case global::Utils.HttpConnectionType.SocksV6:
                    return AtrHttp.HttpConnection.CreateUnixSocksIPv6(https, "127.0.0.1", config.SocksProxyPort, config.SocketTimeoutMs, config.SocketTimeoutMs);

                // Any other connection type throws, naming the unsupported value in the message.
                default:
                    throw new Exception("Unsupported http connection type for web api: " + config.HttpConnectionType);
            }
            
        }
    }
}
