using System.Net;
using System.Net.Sockets;

namespace Belsavan.ComLayer
{
    /// <summary>
    /// Client end of a channel: Open connects to the ChannelServer listening on the given loopback
    /// port.
    /// </summary>
    public class ChannelClient : ChannelSocket
    {
        private readonly int _port;

        public ChannelClient(int port)
        {
            _port = port;
        }

        protected override Socket Connect()
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = SocketTcpNoDelay;
            socket.ReceiveBufferSize = socket.SendBufferSize = SocketBufferSize;
            socket.Connect(new IPEndPoint(IPAddress.Loopback, _port));
            return socket;
        }
    }
}
