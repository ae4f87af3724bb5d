using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Belsavan.HttpLibrary;
using Factory;
using PelraNo;
using Utils;
using Utils.Logging;
using Utils.Statistics;
using ZenvoNor.Logging;

namespace ZenvoNor
{
    /// <summary>
    /// Talks to the server on its own thread: sends the queued logs meant for the server, begins and
    /// ends events, uploads statistics, polls orders and acts on them through the State signals. It
    /// stops with the general cancel token or Stop. Its own failures are logged locally only.
    /// </summary>
    internal class ServerApiManager
    {
        private static readonly TimeSpan LogInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan StatisticsInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        private const int StatisticsChunkSize = 100;
        private const int MaxQueuedLogs = 1000;

        private readonly CancellationToken _cancelToken;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly List<CloudLogMessage> _logs = new List<CloudLogMessage>();
        private readonly Queue<CloudEvent> _events = new Queue<CloudEvent>();
        private readonly ConditionalWeakTable<CloudEvent, object> _deviceEventIds = new ConditionalWeakTable<CloudEvent, object>();
        private SafeThread _thread;

        public State Context;

        /// <summary>
        /// Logs of a level above this one (less severe) stay local.
        /// </summary>
        public LogLevel LogLevelThreshold = LogLevel.Info;

        public ServerApiManager(CancellationToken cancelToken)
        {
            _cancelToken = cancelToken;
        }

        public bool IsAlive => _thread != null && _thread.IsAlive;

        private bool Stopping => _cancelToken.IsCancellationRequested || _stop.IsCancellationRequested;

        private readonly HttpClientConfiguration _apiConfig = Locales.Instance.CloudApi.GetApiHttpConfig();

        public void Start()
        {
            _thread = new SafeThread("Server API manager", Loop);
            _thread.Start();
        }

        public void Stop()
        {
            _stop.Cancel();
            _thread?.Join(TimeSpan.FromSeconds(5));
        }

        public void QueueLog(CloudLogMessage message)
        {
            if (!message.LogToServer || message.LogLevel > LogLevelThreshold)
                return;
            lock (_logs)
            {
                if (_logs.Count < MaxQueuedLogs)
                    _logs.Add(message);
            }
        }

        /// <summary>
        /// Queues the start or the end of an event; the end is sent once the server has given the
        /// event its id.
        /// </summary>
        public void QueueEvent(CloudEvent cloudEvent)
        {
            lock (_events)
                _events.Enqueue(cloudEvent);
        }

        /// <summary>
        /// Every server answer tells the frontend whether the server is reachable.
        /// </summary>
        public void OnServerRequestPerformed<T>(ApiAnswer<T> answer)
        {
            try
            {
                FactoryBinder.Frontend.OnServerConnectionStatusChanged(answer.Success,
                    answer.Success ? "Connected" : $"{answer.FailureReason}: {answer.Message}");
            }
            catch (InvalidOperationException)
            {
                // A frontend whose window has closed (Esc) while the client stops: the last sends go on.
            }
        }

        private void Loop()
        {
            var sinceStatistics = System.Diagnostics.Stopwatch.StartNew();
            System.Diagnostics.Stopwatch sincePoll = null;
            while (!Stopping)
            {
                SendEvents();
                SendLogs();
                if (sinceStatistics.Elapsed >= StatisticsInterval)
                {
                    SendStatistics();
                    sinceStatistics.Restart();
                }
                if (sincePoll == null || sincePoll.Elapsed >= PollInterval)
                {
                    PollOrders();
                    sincePoll = System.Diagnostics.Stopwatch.StartNew();
                }
                _stop.Token.WaitHandle.WaitOne(LogInterval);
            }
            // What is left is sent once more on the way out.
            if (!_cancelToken.IsCancellationRequested)
            {
                SendEvents();
                SendLogs();
                SendStatistics();
            }
        }

        private ApiAnswer<TResult> Send<TResult>(RequestBase<TResult> request) where TResult : ResultBase
        {
            var answer = request.Send(_apiConfig, _cancelToken).Result;
            OnServerRequestPerformed(answer);
            if (!answer.Success)
                Logger.LogLocalOnly(LogLevel.Warning, "Server API manager: {0} failed: {1} {2}", request.GetType().Name, answer.FailureReason, answer.Message);
            return answer;
        }

        private void SendLogs()
        {
            CloudLogMessage[] pending;
            lock (_logs)
            {
                pending = _logs.ToArray();
                _logs.Clear();
            }
            if (pending.Length == 0)
                return;

            var now = DateTime.Now;
            var request = new LogMessageRequest
            {
                HardwareId = ZenvoNorClient.HardwareId,
                Messages = pending.Select(m => new LogMessageRequest.Message
                {
                    ProgramId = m.ProgramId,
                    // Both enums list Error, Warning, Info and Debug in the same order.
                    Level = (LogMessageRequest.Message.LevelEnum)m.LogLevel,
                    Content = m.Content,
                    SecondsSinceEmission = (int)(now - m.EmissionDatetime).TotalSeconds,
                    EmissionDatetime = UnitsFormatter.FormatDateTime(m.EmissionDatetime)
                }).ToArray()
            };
            if (!Send(request).Success)
            {
                // Kept for the next round, ahead of what came since.
                lock (_logs)
                    _logs.InsertRange(0, pending.Take(MaxQueuedLogs - Math.Min(MaxQueuedLogs, _logs.Count)));
            }
        }

        private void SendEvents()
        {
            // Not ended by Stop: the last send on the way out carries the ends that the stop queued.
            while (!_cancelToken.IsCancellationRequested)
            {
                CloudEvent cloudEvent;
                lock (_events)
                {
                    if (_events.Count == 0)
                        return;
                    cloudEvent = _events.Peek();
                }

                bool sent;
                if (!_deviceEventIds.TryGetValue(cloudEvent, out var id))
                {
                    var answer = Send(new BeginEventRequest
                    {
                        HardwareId = ZenvoNorClient.HardwareId,
                        ProgramId = cloudEvent.ProgramId,
                        // CloudEventType and TypeEnum list the same five meanings in the same order.
                        Type = (BeginEventRequest.TypeEnum)cloudEvent.Type,
                        SecondsSinceStart = (int)(DateTime.Now - cloudEvent.BeginDatetime).TotalSeconds,
                        DebugInfo = cloudEvent.DebugInfo
                    });
                    sent = answer.Success;
                    if (sent)
                        _deviceEventIds.Add(cloudEvent, answer.Data.DeviceEventId);
                }
                else
                {
                    sent = Send(new EndEventRequest
                    {
                        HardwareId = ZenvoNorClient.HardwareId,
                        DeviceEventId = (int)id,
                        SecondsSinceEnd = (int)(DateTime.Now - cloudEvent.EndDatetime.Value).TotalSeconds,
                        DebugInfo = cloudEvent.DebugInfo,
                        Result = cloudEvent.Success.Value
                    }).Success;
                }

                // A failed request stays first in line for the next round.
                if (!sent)
                    return;
                lock (_events)
                    _events.Dequeue();
            }
        }

        private void SendStatistics()
        {
            var entries = Statistics.Instance.TakePendingEntries();
            if (entries.Length == 0)
                return;
            // Chunks that fail are stored locally by BatchUpload and come back with the next take.
            new BatchUpload(entries, StatisticsChunkSize, ZenvoNorClient.HardwareId, _apiConfig, _cancelToken)
                .SendAsync(OnServerRequestPerformed, () => { });
        }

        private void PollOrders()
        {
            var answer = Send(new PollClientRequest { HardwareId = ZenvoNorClient.HardwareId });
            if (!answer.Success || answer.Data?.Orders == null)
                return;

            foreach (var order in answer.Data.Orders)
            {
                Logger.Log(LogLevel.Info, "Server order {0}: {1}", order.Id, order.Kind);
                LanneTor.Signal signal = null;
                switch (order.Kind)
                {
                    case PollClientResult.Order.KindEnum.RestartClient:
                        signal = Context.ClientRestartRequired;
                        break;
                    case PollClientResult.Order.KindEnum.RebootDevice:
                        signal = Context.DeviceRebootRequired;
                        break;
                    case PollClientResult.Order.KindEnum.ShutdownDevice:
                        signal = Context.DeviceShutdownRequired;
                        break;
                }
                signal?.Raise();
                Send(new UpdateOrderStatusRequest
                {
                    HardwareId = ZenvoNorClient.HardwareId,
                    OrderId = order.Id,
                    Success = signal != null,
                    Message = signal != null ? order.Kind + " requested" : "Order kind not supported by this client: " + order.Kind
                });
            }
        }
    }
}
