/*
 * Connects a program to a local client over a channel whose port number is read from a file, and
 * exchanges serialized messages with it. The lazily created Instance opens the channel, queues a
 * handshake, then starts a reader thread and a writer thread. Public calls only append to a back
 * queue under a lock and signal an event. The writer swaps the front and back lists and sends the
 * front batch in order, so callers never wait on the channel. The reader deserializes each
 * incoming message and dispatches it by type, matching replies to pending callbacks by request id
 * and tracking update state in interlocked flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Belsavan.BinarySerializer;
using Belsavan.ComLayer;
using Utils;

namespace DalleVio
{
    /// <summary>
    /// Owns both background threads. They stop when _exitFlag is raised, which only the finalizer
    /// does here, or after a communication failure, which ends the whole process.
    /// </summary>
    public class ApiClient
    {
        private readonly ChannelClient _channel;
        /// <summary>
        /// Reused for every outgoing message. It is locked for the whole of serialization plus
        /// send, so one message's bytes are never overwritten before they go out.
        /// </summary>
        private readonly FlatBuffer _serializeBuffer;
        /// <summary>
        /// Holds the bytes of the latest received message. ReadNextMessage deserializes straight
        /// from its underlying array.
        /// </summary>
        private readonly ByteBuffer _receiveBuffer;

        /// <summary>
        /// The flags are longs holding 0 or 1 and are changed through Interlocked, so the reader
        /// thread and callers see consistent values. This flag is 1 between UpdateStarted and
        /// UpdateComplete, and while it is 1 asset and directory requests fail at once.
        /// </summary>
        private long _updateRunningFlag = 0;
        /// <summary>
        /// Set to 1 by an UpdateAvailable message, and cleared when the update is accepted or
        /// rejected.
        /// </summary>
        private long _updateAvailableFlag = 0;
        /// <summary>
        /// A counter so that Interlocked.Increment can raise it. Any value above zero means exit.
        /// </summary>
        private long _exitFlag = 0;

        public const long ProtocolVersion = 1;
        public const string PortFilename = ".zenvonor_port";

        public delegate void GetAssetCallback(GetAssetResultMessage.ResultEnum result, bool success, Stream stream);

        public delegate void GetDirectoryCallback(GetStorageDirectoryResultMessage.ResultEnum result, bool success, string binariesPath);

        private static ApiClient _instance = null;

        /// <summary>
        /// Holds at most one pending configuration callback.
        /// </summary>
        private Action<GetProgramConfigurationResult> _getProgramConfigCallback;

        /// <summary>
        /// Double buffer: producers add to _writeQueueBack under _writeQueueSwapSync, and the
        /// writer swaps the two lists and drains _writeQueueFront outside the lock.
        /// </summary>
        private List<IMessage> _writeQueueFront = new List<IMessage>(32);
        private List<IMessage> _writeQueueBack = new List<IMessage>(32);
        private readonly object _writeQueueSwapSync = new object();
        /// <summary>
        /// Set by SendMessage. The writer resets it only when it finds the back queue empty under
        /// the lock, so a message added during a drain still triggers another pass.
        /// </summary>
        private readonly ManualResetEvent _writeQueueAvailableEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set when the writer loop ends by any path, which lets the finalizer wait for it.
        /// </summary>
        private readonly ManualResetEvent _writerThreadClosedEvent = new ManualResetEvent(false);

        /// <summary>
        /// Pending requests keyed by the Id of the outgoing message. An entry is removed when its
        /// result arrives, so a reply with an unknown or already answered id is dropped.
        /// </summary>
        private readonly ConcurrentDictionary<long, GetAssetCallback> _getAssetCallbacks = new ConcurrentDictionary<long, GetAssetCallback>();
        private readonly ConcurrentDictionary<long, GetDirectoryCallback> _getDirectoryCallbacks = new ConcurrentDictionary<long, GetDirectoryCallback>();

        /// <summary>
        /// Opens the channel synchronously and wraps any failure, keeping the original as the inner
        /// exception. The handshake is queued before either thread exists, so it heads the writer's
        /// first batch.
        /// </summary>
        private ApiClient(int clientPort)
        {
            _channel = new ChannelClient(clientPort);
            _serializeBuffer = new FlatBuffer(1024);
            _receiveBuffer = new ByteBuffer(1024);
            try
            {
                _channel.Open();
            }
            catch (Exception e)
            {
                throw new Exception("Failed to connect to ZenvoNor client. See inner exception", e);
            }

            // The server expects the handshake before any other message.
            SendMessage(new HandshakeMessage());

            // Both are background threads, so neither keeps the process alive.
            var readThread = new Thread(StartRead) { IsBackground = true };
            var writeThread = new Thread(StartWrite) { IsBackground = true };
            readThread.Start();
            writeThread.Start();
        }
        
        /// <summary>
        /// Each event starts with an empty handler so it can be raised without a null check.
        /// Handlers run on the reader thread.
        /// </summary>
        public event Action<UpdateStartedMessage> UpdateStarted = a => { };
        public event Action<UpdateCompleteMessage> UpdateComplete = a => { };
        public event Action<UpdateAvailableMessage> UpdateAvailable = a => { };

        /// <summary>
        /// Raises the exit flag so both loops stop at their next check, then waits up to ten
        /// seconds for the writer to finish.
        /// </summary>
        ~ApiClient()
        {
            Interlocked.Increment(ref _exitFlag);
            _writerThreadClosedEvent.WaitOne(TimeSpan.FromSeconds(10));
        }

        private bool ExitFlagRaised => Interlocked.Read(ref _exitFlag) > 0;

        private void StartWrite()
        {
            // Write queue logic
            try
            {
                while (!ExitFlagRaised)
                {
                    try
                    {
                        // Polls the event every 16 ms and yields between polls, so the exit flag
                        // is still checked while nothing is queued.
                        while (!ExitFlagRaised && !_writeQueueAvailableEvent.WaitOne(16))
                            Thread.Yield();

                        if (ExitFlagRaised)
                            return;
                        // After the swap, callers fill the now-empty back list while this thread
                        // sends the batch without holding the lock.
                        lock (_writeQueueSwapSync)
                        {
                            var t = _writeQueueFront;
                            _writeQueueFront = _writeQueueBack;
                            _writeQueueBack = t;
                        }

                        // Messages go out in the order SendMessage queued them. An exit in the
                        // middle of a batch drops the rest.
                        foreach (var obj in _writeQueueFront)
                        {
                            if (ExitFlagRaised)
                                return;
                            SendMessageInternal(obj);
                        }

                        // Clearing is required because this list becomes the back queue on the
                        // next swap.
                        _writeQueueFront.Clear();

                        if (ExitFlagRaised)
                            return;

                        // The check runs under the same lock SendMessage adds under, so a message
                        // queued after the swap keeps the event set.
                        lock (_writeQueueSwapSync)
                        {
                            if (_writeQueueBack.Count == 0)
                                _writeQueueAvailableEvent.Reset();
                        }
                    
                    }
                    catch (ThreadAbortException)
                    {
                        //shutdown by program closing, don't care
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is fatal unless shutdown is under way, and the loop
                        // ends either way.
                        if (!ExitFlagRaised)
                            HandleCommunicationFailure(ex);
                        return;
                    }
                }
            }
            finally
            {
                _writerThreadClosedEvent.Set();
            }
            
        }


        /// <summary>
        /// Writes the exception type, message and stack trace to the console, then ends the process
        /// with exit code -1, so a broken channel is never retried.
        /// </summary>
        private void HandleCommunicationFailure(Exception ex)
        {
            Console.WriteLine("Fatal exception while reading/writing with the cloud client:");
            Console.WriteLine($"{ex.GetType().Name}: {ex.Message}");
            Console.WriteLine($"{ex.StackTrace}");
            Console.WriteLine($"-----------------------------------------");
            Environment.Exit(-1);
        }

  


        /// <summary>
        /// Reads and dispatches until exit. Handlers and user callbacks all run on this thread, so
        /// a slow callback delays every later message.
        /// </summary>
        private void StartRead()
        {
            while (!ExitFlagRaised)
            {
                try
                {
                    // Null means no message was ready or it could not be deserialized; the loop
                    // yields and tries again.
                    var msg = ReadNextMessage();
                    if (msg == null)
                    {
                        Thread.Yield();
                        continue;
                    }

                    if (ExitFlagRaised)
                        break;

                    // Message types with no case here fall to default and are ignored.
                    switch (msg)
                    {
                        case GetAssetResultMessage assetResult:
                            HandleGetAssetResultMessage(assetResult);
                            break;
                        case GetStorageDirectoryResultMessage directoryResult:
                            HandleGetStorageDirectoryMessage(directoryResult);
                            break;
                        case UpdateStartedMessage updateStarted:
                            HandleUpdateStartedMessage(updateStarted);
                            break;
                        case UpdateCompleteMessage updateComplete:
                            HandleUpdateCompleteMessage(updateComplete);
                            break;
                        case UpdateAvailableMessage updateAvailable:
                            HandleUpdateAvailableMessage(updateAvailable);
                            break;
                        case GetProgramConfigurationResult configurationResult:
                            HandleGetProgramConfigurationMessage(configurationResult);
                            break;
                        default:
                            break;
                    }
                }
                catch (ThreadAbortException)
                {
                    // Thread shutting down, no need for description.
                    break;
                }
                catch (Exception ex)
                {
                    if (!ExitFlagRaised)
                        HandleCommunicationFailure(ex);
                    break;
                }
            }
        }

        private void HandleUpdateStartedMessage(UpdateStartedMessage msg)
        {
            // The flag is set before the event is raised, so handlers already see an update as
            // running.
            Interlocked.Exchange(ref _updateRunningFlag, 1);
            UpdateStarted(msg);
        }

        private void HandleUpdateCompleteMessage(UpdateCompleteMessage msg)
        {
            // Cleared before raising the event, so handlers can issue asset requests right away.
            Interlocked.Exchange(ref _updateRunningFlag, 0);
            UpdateComplete(msg);
        }

        private void HandleUpdateAvailableMessage(UpdateAvailableMessage msg)
        {
            Interlocked.Exchange(ref _updateAvailableFlag, 1);
            UpdateAvailable(msg);
        }

 

        private void HandleGetAssetResultMessage(GetAssetResultMessage answer)
        {
            if (_getAssetCallbacks.TryRemove(answer.RequestId, out var callback))
            {
                // On success the file is opened here on the reader thread and the stream is handed
                // to the callback, which then owns it; on failure, or when the file cannot be
                // opened here, the stream is null and the request fails.
                FileStream file = null;
                try
                {
                    file = answer.Success ? File.OpenRead(answer.FullPath) : null;
                }
                catch (Exception)
                {
                }
                // The result code is passed on unchanged, so a callback may receive Found with
                // false and a null stream when the file could not be opened.
                callback(answer.Result, file != null, file);
            }
        }

        private void HandleGetStorageDirectoryMessage(GetStorageDirectoryResultMessage answer)
        {
            if (_getDirectoryCallbacks.TryRemove(answer.RequestId, out var callback))
            {
                // Success means the result equals Ok exactly. Every other value, Invalid included,
                // reports false.
                var success = answer.Result == GetStorageDirectoryResultMessage.ResultEnum.Ok;
                callback(answer.Result, success, answer.StorageDirectory);
            }
        }

        private void HandleGetProgramConfigurationMessage(GetProgramConfigurationResult answer)
        {
            // Only one configuration request can be pending: a second call before the reply
            // replaces the earlier callback, and the first caller is never answered. The callback
            // is taken before it runs, so a request made meanwhile keeps its own.
            Interlocked.Exchange(ref _getProgramConfigCallback, null)?.Invoke(answer);
        }

        /// <summary>
        /// The available flag is taken from 1 to 0 atomically, so concurrent accepts send at most
        /// one StartUpdateMessage. The running flag is set before any reply arrives, which blocks
        /// new asset and directory requests at once.
        /// </summary>
        public void AcceptUpdate()
        {
            if (Interlocked.CompareExchange(ref _updateAvailableFlag, 0, 1) != 1)
                return;  // no update available

            if (Interlocked.CompareExchange(ref _updateRunningFlag, 1, 0) == 1)
            {
                // update already running: the announcement stays available for a later accept
                Interlocked.Exchange(ref _updateAvailableFlag, 1);
                return;
            }

            SendMessage(new StartUpdateMessage());
        }

        /// <summary>
        /// Clears the flag only if it was set, so rejecting with no update announced sends nothing.
        /// </summary>
        public void RejectUpdate()
        {
            if (Interlocked.CompareExchange(ref _updateAvailableFlag, 0, 1) != 1)
                return;  // no update available

            SendMessage(new RejectUpdateMessage());
        }

        /// <summary>
        /// Created on first access. It parses the text of PortFilename, relative to the current
        /// directory, as an integer, so a missing file or non-numeric content throws here.
        /// </summary>
        public static ApiClient Instance => _instance ?? (_instance = new ApiClient(int.Parse(File.ReadAllText(PortFilename))));

        public bool IsUpdateAvailable => Interlocked.Read(ref _updateAvailableFlag) == 1;

        /// <summary>
        /// Fails synchronously with UpdateInProgress while an update runs. Otherwise the callback
        /// is registered under the new message id before queuing, so a reply cannot arrive before
        /// its callback exists.
        /// </summary>
        public void GetAsset(string packageName, string assetName, GetAssetCallback callback)
        {
            if (Interlocked.Read(ref _updateRunningFlag) == 1)
            {
                callback(GetAssetResultMessage.ResultEnum.UpdateInProgress, false, null);
                return;
            }

            var msg = new GetAssetMessage(packageName, assetName);

            _getAssetCallbacks.TryAdd(msg.Id, callback);
            SendMessage(msg);

        }

        public void GetPackageStorageDirectory(string packageName, GetDirectoryCallback callback)
        {
            if (Interlocked.Read(ref _updateRunningFlag) == 1)
            {
                callback(GetStorageDirectoryResultMessage.ResultEnum.UpdateInProgress, false, null);
                return;
            }

            var msg = new GetStorageDirectoryMessage(packageName);
            _getDirectoryCallbacks.TryAdd(msg.Id, callback);
            SendMessage(msg);
        }

        /// <summary>
        /// Unlike asset and directory requests, this is not refused while an update runs.
        /// </summary>
        public void GetProgramConfiguration(Action<GetProgramConfigurationResult> callback)
        {
            var msg = new GetProgramConfiguration();
           
            _getProgramConfigCallback = callback;
            SendMessage(msg);
        }

        /// <summary>
        /// Only queues the QuitMessage for the writer's next pass. The threads keep running.
        /// </summary>
        public void NotifyClosing()
        {
            SendMessage(new QuitMessage());
        }

        public void SendStatistics(string type, string data, DateTime timestamp)
        {
            // The base StatisticsMessage constructor turns the timestamp into text with
            // UnitsFormatter.
            var msg = new NewStatisticsMessage(type, data, timestamp);
            SendMessage(msg);
        }

        // Writing

        public void SendMessage<T>(T obj) where T : IMessage
        {
            // Adding under the lock keeps the writer from swapping lists mid-add. The event is set
            // afterwards, which releases the writer's wait.
            lock (_writeQueueSwapSync)
            {
                _writeQueueBack.Add(obj);
            }

            _writeQueueAvailableEvent.Set();
        }

        /// <summary>
        /// Runs on the writer thread. It clears the shared buffer, serializes the message into it,
        /// and sends the used segment as array, offset and count.
        /// </summary>
        private void SendMessageInternal(object obj)
        {
            lock (_serializeBuffer)
            {
                _serializeBuffer.Clear();
                Serializer.Instance.Serialize(_serializeBuffer, obj);

                var data = _serializeBuffer.GetData();
                _channel.SendMessage(data.Array, data.Offset, data.Count);
            }
        }

        // Reading

        private object ReadNextMessage()
        {
            // Returns null when the channel has nothing to deliver or deserialization throws, so a
            // malformed message is skipped rather than stopping the reader.
            lock (_receiveBuffer)
            {
                if (!_channel.ReceiveMessage(_receiveBuffer, out var read))
                    return null;

                try
                {
                    return Serializer.Instance.Deserialize(new FlatBuffer(_receiveBuffer.GetUnderlyingArray()));
                }
                catch (Exception)
                {
                    // ignored
                }

                return null;
            }
        }
    }

    #region MessageStructs

    /// <summary>
    /// Marks the types that travel between the client and its programs; the serializer registers
    /// every public one.
    /// </summary>
    public interface IMessage {}

    /// <summary>
    /// Beat a program sends regularly so the client knows it is alive.
    /// </summary>
    public class WatchdogMessage : IMessage {}

    /// <summary>
    /// Ids come from a static counter per message type, and Increment runs before use, so the first
    /// request gets 2. GetAssetMessage has its own counter, so ids of the two types can coincide,
    /// but each type has its own callback map.
    /// </summary>
    public struct GetStorageDirectoryMessage : IMessage
    {
        private static long _idCounter = 1;
        public string PackageName;
        public long Id;

        public GetStorageDirectoryMessage(string packageName)
        {
            Id = Interlocked.Increment(ref _idCounter);
            PackageName = packageName;
        }
    }

    /// <summary>
    /// Reply to GetStorageDirectoryMessage. RequestId echoes the request's Id, and StorageDirectory
    /// reaches the callback as its path argument.
    /// </summary>
    public struct GetStorageDirectoryResultMessage : IMessage
    {
        public long RequestId;
        public ResultEnum Result;
        public string StorageDirectory;

        [Flags]
        public enum ResultEnum
        {
            Invalid             = 0,
            EmptyPackageName    = 1,
            PackageNotFound     = 2,
            UpdateInProgress    = 3,
            Ok                  = 4,
        }
    }

    public class GetProgramConfiguration : IMessage {}

    /// <summary>
    /// Reply to GetProgramConfiguration. Other is null unless given.
    /// </summary>
    public struct GetProgramConfigurationResult : IMessage
    {
        public int ProgramId;
        public string ProgramName;
        public string Other; 

        public GetProgramConfigurationResult(int programId, string programName, string other = null)
        {
            ProgramId = programId;
            ProgramName = programName;
            Other = other;
        }
    }
    /// <summary>
    /// The constructor fills Version from ProtocolVersion, so every handshake carries the client's
    /// protocol version.
    /// </summary>
    public class HandshakeMessage : IMessage
    {
        public readonly long Version;

        public HandshakeMessage()
        {
            Version = ApiClient.ProtocolVersion;
        }
    }

    public struct GetAssetMessage : IMessage
    {
        private static long _idCounter = 1;
        public long Id;
        public string PackageName;
        public string AssetName;
        public GetAssetMessage(string packageName, string assetName)
        {
            Id = Interlocked.Increment(ref _idCounter);
            PackageName = packageName;
            AssetName = assetName;
        }
    }

    /// <summary>
    /// Reply to GetAssetMessage. RequestId echoes the request's Id, and FullPath is the file the
    /// reader opens on success.
    /// </summary>
    public struct GetAssetResultMessage : IMessage
    {
        public long RequestId;
        public ResultEnum Result;
        public string FullPath;
        /// <summary>
        /// Tests the SuccessFlag bit. Found includes it, so it reports true. Each error code
        /// combines ErrorFlag with a small number and lacks that bit, so AssetNotFound reports
        /// false, as does Invalid.
        /// </summary>
        public bool Success => Result.HasFlag(ResultEnum.SuccessFlag);

        [Flags]
        public enum ResultEnum
        {
            Invalid             = 0,

            ErrorFlag           = 4096,
            SuccessFlag         = 65536,

            EmptyPackageName    = ErrorFlag | 0x0001,
            EmptyAssetName      = ErrorFlag | 0x0002,
            PackageNotFound     = ErrorFlag | 0x0003,
            AssetNotFound       = ErrorFlag | 0x0004,
            UpdateInProgress    = ErrorFlag | 0x0005,

            Found               = SuccessFlag | 0x0001,
        }
    }

    public class QuitMessage : IMessage
    {
        public QuitMessage() {}
    }

    public class RebootMessage : IMessage
    {
        public string Reason;
    }

    public class RebootMessageResult : IMessage
    {
        public bool Success;
        public string Error;
    }

    /// <summary>
    /// NewStatisticsMessage derives from this type and reuses its Data and TimeStamp fields.
    /// </summary>
    [Obsolete("Present for retro compatibility with existing seltatra binaries. Should be merged with NewStatistcsMessage at some point")]
    public class StatisticsMessage : IMessage
    {
        public string TimeStamp;
        public string Data;

        public StatisticsMessage() {}

        public StatisticsMessage(string data, DateTime timestamp)
        {
            Data = data;
            TimeStamp = UnitsFormatter.FormatDateTime(timestamp);
        }
    }

    /// <summary>
    /// Adds a Type to the statistics fields. SendStatistics builds this form.
    /// </summary>
    public class NewStatisticsMessage : StatisticsMessage
    {
        public string Type;
        
        public NewStatisticsMessage() {}

        public NewStatisticsMessage(string type, string data, DateTime timestamp) : base(data, timestamp)
        {
            Type = type;
        }
    }

    public class UpdateStartedMessage : IMessage {}

    public class UpdateCompleteMessage : IMessage {}

    public class UpdateAvailableMessage : IMessage
    {
        public bool RestartRequired;
    }

    public class StartUpdateMessage : IMessage {}

    public class RejectUpdateMessage : IMessage {}

    public struct LogMessage : IMessage
    {
        public Utils.Logging.LogLevel Level;
        public string Content;
        public long EmissionTicks;
    }

    #endregion

    #region FlatBufferSerialization

    /// <summary>
    /// Builds one serializer lazily from every exported non-interface type in this assembly that
    /// implements IMessage, so a new public message type is registered without further code.
    /// </summary>
    public static class Serializer
    {
        private static Belsavan.BinarySerializer.BinarySerializer _serializer = null;

        public static Belsavan.BinarySerializer.BinarySerializer Instance => _serializer ??
            (_serializer = new Belsavan.BinarySerializer.BinarySerializer(typeof(Serializer).Assembly.ExportedTypes.Where(t => !t.IsInterface && typeof(IMessage).IsAssignableFrom(t)).ToList(), 1));
    }

    #endregion
}
