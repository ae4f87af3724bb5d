/*
 * Listens on a loopback TCP port picked by the system and hands the next waiting client to
 * ChannelSocket.Open through Connect. Port must be read and passed to the peer so that it knows
 * where to connect.
 */
using System.Net;
using System.Net.Sockets;

namespace Belsavan.ComLayer
{
    public class ChannelServer : ChannelSocket
    {
        private Socket _server;
        public int Port { get; private set; }

        public ChannelServer()
        {
            _server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Port 0 lets the system choose a free port, so the real number is only known after
            // Bind and is read from LocalEndPoint below.
            _server.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            _server.Listen(2);

            Port = ((IPEndPoint)_server.LocalEndPoint).Port;

            _server.NoDelay = SocketTcpNoDelay;
            _server.ReceiveBufferSize = _server.SendBufferSize = SocketBufferSize;
        }

        protected override Socket Connect()
        {
            // The Accept() method will block until a new client is connected.
            return _server.Accept();
        }

        /// <summary>
        /// Closes the accepted connection through the base class first, then the listener, so no
        /// new client can be accepted afterwards.
        /// </summary>
        public override void Dispose()
        {
            // Disconnect from the client then close the listening port.
            base.Dispose();

            if (_server != null)
            {
                _server.Close();
                _server.Dispose();
                _server = null;
            }
        }

    }
}
