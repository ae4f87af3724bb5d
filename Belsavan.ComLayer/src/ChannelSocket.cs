/*
 * Frames messages over a TCP connection that a subclass supplies through Connect. Each message is
 * a fixed ASCII marker, then a 4-byte length in the machine's byte order, then the content. Open
 * must run before any send or receive, and it replaces any earlier connection. SendBytes and
 * ReceiveBytes loop until the full count has moved and report failure as false instead of
 * throwing. SendMessage and ReceiveMessage each hold their own lock, so one thread can send while
 * another receives.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace Belsavan.ComLayer
{
    public abstract class ChannelSocket : IDisposable
    {
        protected ChannelSocket() { }

        #region Internal socket

        /// <summary>
        /// Null until Open runs, and set back to null by Dispose.
        /// </summary>
        private Socket _socket;
        private bool _disposed;

        /// <summary>
        /// Used for both socket buffer sizes and the initial size of the header read buffer.
        /// </summary>
        protected const int SocketBufferSize = 16 * 1024; // 16 kB
        protected const bool SocketTcpNoDelay = true;

        protected abstract Socket Connect();

        public void Open()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("ChannelSocket");
            }

            // The earlier connection is closed before Connect, so calling Open again swaps in a
            // fresh link instead of leaving the old one open.
            if (_socket != null)
            {
                _socket.Close();
                _socket.Dispose();
            }

            _socket = Connect();
        }

        private bool SendBytes(byte[] buffer)
        {
            return SendBytes(buffer, 0, buffer.Length);
        }

        private bool SendBytes(byte[] buffer, int offset, int length)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("ChannelSocket");
            }

            int totalBytesToSend = length;

            // Send can transfer fewer bytes than asked, so the loop moves the offset on; for
            // example, with 100 bytes and a first send of 60, the next call sends 40 bytes from
            // offset 60.
            while (totalBytesToSend > 0)
            {
                int bytesSent;
                try
                {
                    bytesSent = _socket.Send(buffer, offset, totalBytesToSend, SocketFlags.None);
                }
                catch (SocketException)
                {
                    return false;
                }

                totalBytesToSend -= bytesSent;
                offset += bytesSent;

                // Check link deconnection
                if (bytesSent < 1)
                {
                    return false;
                }
            }

            return true;
        }

        private bool ReceiveBytes(byte[] buffer)
        {
            return ReceiveBytes(buffer, 0, buffer.Length);
        }

        private bool ReceiveBytes(byte[] buffer, int offset, int length)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("ChannelSocket");
            }

            int totalBytesToReceive = length;

            while (totalBytesToReceive > 0)
            {
                int bytesReceived;
                try
                {
                    bytesReceived = _socket.Receive(buffer, offset, totalBytesToReceive, SocketFlags.None);
                }
                catch (SocketException)
                {
                    return false;
                }

                // Receive returns 0 once the peer has closed, so the check below stops the loop
                // from spinning forever on a dead link.
                totalBytesToReceive -= bytesReceived;
                offset += bytesReceived;

                // Check link deconnection
                if (bytesReceived < 1)
                {
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region Message protocol

        /// <summary>
        /// Every message starts with these bytes, and the receiver rejects any header that does
        /// not.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ATR LOOPBACK COM v1");

        /// <summary>
        /// With two separate locks, a send and a receive can run at once, yet two senders cannot
        /// interleave their header and content bytes.
        /// </summary>
        private readonly object _writeSync = new object();
        private readonly object _readSync = new object();

        /// <summary>
        /// Built once; after that, only the length slot after the marker is rewritten for each
        /// message, which is safe only under _writeSync.
        /// </summary>
        private byte[] _sendMessageHeaderBuffer = null;
        /// <summary>
        /// Holds only the incoming header; the content goes into the caller's ByteBuffer.
        /// </summary>
        private ByteBuffer _readBuffer = new ByteBuffer(SocketBufferSize); // Initial buffer size.

        /// <summary>
        /// Send a message using TCP. Thread safe.
        /// </summary>
        /// <param name="buffer">Buffer containing the message.</param>
        /// <param name="offset">Offset of the first byte of the message to send.</param>
        /// <param name="length">Length of the message to send.</param>
        /// <returns>True if the message was transmitted, false otherwise.</returns>
        public bool SendMessage(byte[] buffer, int offset, int length)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("ChannelSocket");
            }

            lock (_writeSync)
            {
                if (_sendMessageHeaderBuffer == null)
                {
                    _sendMessageHeaderBuffer = new byte[Magic.Length + 4];
                    Buffer.BlockCopy(Magic, 0, _sendMessageHeaderBuffer, 0, Magic.Length);
                }

                unsafe
                {
                    // Writes the length into the four bytes right after the marker, in the
                    // machine's native byte order.
                    fixed (byte* ptr = &_sendMessageHeaderBuffer[0])
                    {
                        *(int*)(ptr + Magic.Length) = length;
                    }
                }

                // Thanks to short-circuiting, the content is not sent if the header failed, but a
                // failure part-way through the content still leaves partial bytes on the wire.
                return SendBytes(_sendMessageHeaderBuffer) && SendBytes(buffer, offset, length);
            }
        }

        /// <summary>
        /// Receive a message using TCP. Thread safe.
        /// </summary>
        /// <param name="content">Buffer for the content of the message. Resized if needed.</param>
        /// <param name="contentLength">Length of the message content.</param>
        /// <returns>True if the message was received, false if a communication issue occurred.</returns>
        public bool ReceiveMessage(ByteBuffer content, out int contentLength)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("ChannelSocket");
            }

            contentLength = 0;

            lock (_readSync)
            {
                // A no-op with the initial 16 kB size, since the header is far smaller.
                _readBuffer.EnsureCapacity(Magic.Length + 4);
                byte[] buf = _readBuffer.GetUnderlyingArray();

                if (!ReceiveBytes(buf, 0, Magic.Length + 4))
                {
                    return false;
                }

                // Check the magic
                for (int i = 0; i < Magic.Length; ++i)
                {
                    if (Magic[i] != buf[i])
                    {
                        return false;
                    }
                }

                unsafe
                {
                    fixed (byte* ptr = &buf[0])
                    {
                        // Read in native byte order, which matches SendMessage only when both ends
                        // share that order.
                        contentLength = *(int*)(ptr + Magic.Length);
                    }
                }

                // Check the length
                if (contentLength < 0)
                {
                    // A negative length is treated as a broken message, and contentLength is reset
                    // so the caller does not see the bad value.
                    contentLength = 0;
                    return false;
                }

                // The buffer only grows and never shrinks, so callers must use contentLength:
                // after a 1000-byte message, a 10-byte one leaves the array at 1000 with just the
                // first 10 bytes valid.
                content.EnsureCapacity(contentLength);
                buf = content.GetUnderlyingArray();

                // A zero length skips the receive loop and returns true with empty content.
                if (!ReceiveBytes(buf, 0, contentLength))
                {
                    return false;
                }

                return true;
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Free the resources.
        /// </summary>
        public virtual void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set before closing, so a second call returns early and later calls to Open,
            // SendMessage or ReceiveMessage throw.
            _disposed = true;

            if (_socket != null)
            {
                _socket.Close();
                _socket.Dispose();
                _socket = null;
            }
        }

        #endregion
    }
}
