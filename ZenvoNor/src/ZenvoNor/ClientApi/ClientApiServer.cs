using System;
using System.Collections.Generic;
using System.Threading;
using Belsavan.ComLayer;
using Utils;
using Utils.Logging;
using LogLevel = Utils.Logging.LogLevel;
using Belsavan.BinarySerializer;
using DalleVio;

namespace ZenvoNor.ClientApi
{
    public class ClientApiServer
    {
        private readonly Queue<object> _sendQueue = new Queue<object>();
        private readonly ChannelServer _channel;
        private readonly FlatBuffer _serializeBuffer;
        private readonly ByteBuffer _receiveBuffer;
        private readonly SafeThread _sendThread;
        private readonly SafeThread _readThread;
        private readonly AtrManualResetEvent _sendAvailableEvent = new AtrManualResetEvent(false);
        private readonly AtrManualResetEvent _connectedEvent = new AtrManualResetEvent(false);
        private readonly AtrManualResetEvent _sendThreadEnded = new AtrManualResetEvent(false);
        private readonly AtrManualResetEvent _readThreadEnded = new AtrManualResetEvent(false);
        private bool _receivedHandshake;
        private long _stopFlag = 0;
        /// <summary>
        /// Starts with an empty handler so MessageReceived can be invoked without a null check.
        /// </summary>
        public event Action<object> MessageReceived = a => { };
        public int Port => (this._channel == null) ? 0 : _channel.Port;

        public ClientApiServer()
        {
            Logger.Log(LogLevel.Info, "{0} starting...", typeof(ClientApiServer).Name);
            _channel = new ChannelServer();

            _serializeBuffer = new FlatBuffer(1024);

            // Start read and send threads (they will wait for client connection)
            _receiveBuffer = new ByteBuffer(1024);
            _sendThread = new SafeThread("Client API server: sender", StartSend);
            _sendThread.Start();

            // Wait until we have a valid port number
            while (_channel.Port < 1)
            {
                Thread.Yield();
            }
            _readThread = new SafeThread("Client API server: reader", StartRead);
            _readThread.Start();

            Logger.Log(LogLevel.Info, "{0} started on port {1}", typeof(ClientApiServer).Name, _channel.Port);
        }

        /// <summary>
        /// Returns recieved state of stop notice
        /// </summary>
        private bool StopFlagRaised => Interlocked.Read(ref _stopFlag) > 0;

        private void StartRead()
        {
            _connectedEvent.WaitOne();
            try
            {
                while (!StopFlagRaised)
                {
                    object message = null;
                    try
                    {
                        message = ReadNextMessage();
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (Exception x)
                    {
                        if (!StopFlagRaised)
                        {
                            Logger.Log(LogLevel.Error, "Caught exception in ClientApiServer:ReadThread while reading next message:");
                            Logger.Log(LogLevel.Error, x);
                            continue;
                        }
                        else break;
                    }
                    if (StopFlagRaised) break;
                    // A null message, from a failed receive or deserialization, neither satisfies
                    // nor breaks the handshake rule and is still passed to listeners.
                    if (!_receivedHandshake && message != null && !(message is HandshakeMessage))
                    {
                        // This escapes the per-message handlers and ends the read thread through
                        // the outer catch, which logs it and signals that the thread ended.
                        throw new Exception(
                            $"Expected first message to be a handshake. Got {message.GetType()} instead");
                    }
                    if (!_receivedHandshake && message != null && message is HandshakeMessage)
                    {
                        _receivedHandshake = true;
                    }
                    if (StopFlagRaised) break;
                    try
                    {
                        // Listener exceptions are logged and swallowed so one faulty handler does
                        // not stop the read loop.
                        MessageReceived(message);
                    }
                    catch (Exception x)
                    {
                        if (!StopFlagRaised)
                        {
                            Logger.Log(LogLevel.Warning, "Caught exception in ClientApiServer:ReadThread while processing message:");
                            Logger.Log(LogLevel.Warning, x);
                        }
                    }

                    Thread.Yield();
                }
            }
            catch(Exception x)
            {
                Logger.Log(LogLevel.Error, "{0}: Read thread terminated unexpectedly : " + x.Message, GetType().Name);
            }
            _readThreadEnded.Set();
            Logger.Log(LogLevel.Debug, "{0}: Read thread terminated", GetType().Name);
        }

        public void Stop()
        {
            // Only the first call moves the flag to 2 (a failed open leaves it at 1), so repeated or
            // concurrent calls to Stop return at once and the channel and events are disposed at
            // most once.
            if (Interlocked.Exchange(ref _stopFlag, 2) == 2) return;
            // Disposing the channel first unblocks a pending Open or ReceiveMessage; the read
            // thread treats the resulting ObjectDisposedException as a normal exit.
            _channel.Dispose();
            // Each thread gets up to two seconds to signal that it ended; its end event is
            // disposed only if it did, so a thread still running never calls Set on a disposed
            // event.
            if (_sendThreadEnded.WaitOne(new TimeSpan(0, 0, 2)))
            {
                _sendThreadEnded.Dispose();
            }
            if (_readThreadEnded.WaitOne(new TimeSpan(0, 0, 2)))
            {
                _readThreadEnded.Dispose();
            }
            _sendAvailableEvent.Dispose();
            _connectedEvent.Dispose();
        }

        private void StartSend()
        {
            try
            {
                _channel.Open();
            }
            catch (Exception x)
            {
                Logger.Log(LogLevel.Warning, "API server failed to open its channel. Likely because channel has been disposed already. Error message : " + x.Message);
                // If Open fails, the stop flag is raised and the connected event is set so the
                // read thread, which is blocked on that event, wakes up and exits instead of
                // waiting forever.
                Interlocked.Exchange(ref this._stopFlag, 1);
                _connectedEvent.Set();
                _sendThreadEnded.Set();
                return;
            }
            _connectedEvent.Set();
            Logger.Log(LogLevel.Info, "{0} connected to client on port {1}", typeof(ClientApiServer).Name, _channel.Port);
            try
            {
                while (!StopFlagRaised)
                {
                    // Waits for queued work while the callback keeps returning true; a false
                    // result means the wait ended without a signal, which here follows a raised
                    // stop flag.
                    if (!_sendAvailableEvent.WaitOne(keepWaiting => !StopFlagRaised )) break;


                    object[] objects;
                    lock (_sendQueue)
                    {
                        // Messages are copied and the queue is emptied under the lock, so Send can
                        // keep enqueueing while this batch is serialized and sent outside it.
                        objects = _sendQueue.ToArray();
                        _sendQueue.Clear();
                    }

                    foreach (var obj in objects)
                    {
                        if (StopFlagRaised)
                            break;
                        try
                        {
                            SendMessage(obj);
                        }
                        catch (Exception x)
                        {
                            Logger.Log(LogLevel.Warning, "Caught exception in ClientApiServer:SendThread while sending message:");
                            Logger.Log(LogLevel.Warning, x);
                        }
                    }
                    if (StopFlagRaised)
                        break;
                    // The event is reset only when nothing arrived during the batch; checking
                    // under the same lock as Send means a message enqueued just before the reset
                    // still finds the event set or is seen here.
                    lock (_sendQueue)
                    {
                        if (_sendQueue.Count == 0)
                            _sendAvailableEvent.Reset();
                    }
                }
            }
            catch (Exception x)
            {
                Logger.Log(LogLevel.Warning, "{0}: Send thread terminated unexpectedly : " + x.Message, GetType().Name);
            }
            _sendThreadEnded.Set();
            Logger.Log(LogLevel.Debug, "{0}: Send thread terminated", GetType().Name);
        }

        public void Send(params object[] objects)
        {
            lock (_sendQueue)
            {
                foreach (var obj in objects)
                {
                    _sendQueue.Enqueue(obj);
                }
            }
            _sendAvailableEvent.Set();
        }

        private void SendMessage(object obj)
        {
            // The serialize buffer is shared, so the lock keeps Clear, Serialize and the send of
            // its bytes together for one message.
            lock (_serializeBuffer)
            {
                _serializeBuffer.Clear();
                Serializer.Instance.Serialize(_serializeBuffer, obj);
                var data = _serializeBuffer.GetData();
                _channel.SendMessage(data.Array, data.Offset, data.Count);
            }
        }
        private object ReadNextMessage()
        {
            lock (_receiveBuffer)
            {
                if (!_channel.ReceiveMessage(_receiveBuffer, out int _))
                {
                    return null;
                }

                try
                {
                    // Deserializes from the whole underlying array of the receive buffer, not just
                    // the received length.
                    return Serializer.Instance.Deserialize(new FlatBuffer(_receiveBuffer.GetUnderlyingArray()));
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Warning, "Failed to deserialize object sent by program");
                    Logger.Log(LogLevel.Warning, e);
                    // A message that cannot be deserialized is logged and reported as null rather
                    // than ending the read loop.
                    return null;
                }
                
            }
        }
    }
}
