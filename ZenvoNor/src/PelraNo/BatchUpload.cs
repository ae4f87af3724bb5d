/*
 * Splits an array of statistics messages into index ranges and uploads each range as its own
 * newStatistics request, one after another. The constructor builds StatisticsBatch objects that
 * all share the caller's array and record only a start and end index. SendAsync then runs SendSync
 * either on the calling thread or on a background thread, depending on the total message count.
 * Each chunk's answer goes to onRequestPerformed, a failed or throwing chunk is handed to
 * Statistics.Instance.StoreEntriesLocally, and onEnd runs once after the last chunk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Belsavan.HttpLibrary;
using Utils;
using Utils.Logging;
using Utils.Statistics;

/// <summary>
/// Split statistics messages into many chunks and send them separately
/// </summary>
namespace PelraNo
{
    class BatchUpload
    {
        private readonly List<StatisticsBatch> _batches = new List<StatisticsBatch>();
        /// <summary>
        /// Total message count; it is used only to choose between sending on the calling thread and
        /// sending on a background thread.
        /// </summary>
        private readonly int _size;

        /// <summary>
        /// The size at which point the upload must be performed async as to not pause the app
        /// </summary>
        private const int AsyncThreshold = 100;
        /// <summary>
        /// Replaces the caller's timeout in the copied configuration; every other setting is taken
        /// from config unchanged.
        /// </summary>
        private const int TimeoutPerRequest = 120000;

        private readonly CancellationToken _cancelToken;
        private readonly HttpClientConfiguration _httpClientConfiguration;

        public BatchUpload(CloudStatisticsMessage[] messages,
                           int chunksize,
                           string hardwareId,
                           HttpClientConfiguration config,
                           CancellationToken cancelToken)
        {
            // The end index may run past the array, and StatisticsBatch clamps it. Example: 250
            // messages with chunksize 100 give ranges 0–100, 100–200 and 200–300, and the last is
            // clamped to 200–250 with Size 50.
            for (int i = 0; i < messages.Length; i += chunksize)
            {
                _batches.Add(new StatisticsBatch(hardwareId,
                                                 messages,
                                                 i,
                                                 i + chunksize));
            }

            _size = messages.Length;
            _cancelToken = cancelToken;

            _httpClientConfiguration = new HttpClientConfiguration(config.BaseAddress,
                                                                  TimeoutPerRequest,
                                                                  config.ConnectionLimit,
                                                                  config.UseDefaultProxyWithUserCredentials,
                                                                  config.AllowRedirect);
        }

        public void SendAsync(Action<ApiAnswer<NewStatisticsResult>> onRequestPerformed, Action onEnd)
        {
            // Below 100 messages, the whole upload, including onEnd, finishes before SendAsync
            // returns. At 100 or more, SendAsync returns at once and both callbacks run on the new
            // thread.
            if (_size < AsyncThreshold)
            {
                SendSync(onRequestPerformed, onEnd);

                return;
            }

            new Thread(o =>
            {
                SendSync(onRequestPerformed, onEnd);
            })
            {
                // A background thread does not keep the process alive if the app exits mid-upload.
                IsBackground = true,
                Name = "Send statistics",
            }.Start();
        }

        private void SendSync(Action<ApiAnswer<NewStatisticsResult>> onRequestPerformed, Action onEnd)
        {
            foreach (var batch in _batches)
            {
                // Empty ranges are skipped with no request and no callback. An empty messages
                // array builds no batch at all, and onEnd still runs.
                if (batch.Size > 0)
                {
                    try
                    {
                        // Blocking on .Result makes chunks go strictly one at a time in list
                        // order. A cancelled or faulted task surfaces here as an exception and
                        // lands in the catch.
                        var result = batch.BuildRequest()
                                          .Send(_httpClientConfiguration, _cancelToken).Result;
                        onRequestPerformed(result);

                        if (result.Success == false)
                        {
                            Logger.LogLocalOnly(LogLevel.Error,
                                                "Send statistics request failed for chunk {0}, failure reason : {1}, error : {2}",
                                                batch,
                                                result.FailureReason,
                                                result.Message);

                            // The failed chunk's messages are kept locally instead of being
                            // dropped.
                            Statistics.Instance.StoreEntriesLocally(batch.OriginalChunk());
                        }
                        else
                        {
                            Logger.Log(LogLevel.Info,
                                       "Successfully sent {0} statistics messages",
                                       batch.Size);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Anything thrown inside the try, including by onRequestPerformed, stores
                        // the chunk locally, and the loop goes on to the next chunk.
                        Logger.LogLocalOnly(LogLevel.Error, "Error while sending chunk {0} : {1}", batch, ex.Message);

                        Statistics.Instance.StoreEntriesLocally(batch.OriginalChunk());
                    }
                }
            }

            // Runs after every batch, whether each one succeeded, failed or threw.
            onEnd();
        }

        /// <summary>
        /// A half-open range [start, end) over the shared message array; it holds the array
        /// reference, not a copy.
        /// </summary>
        class StatisticsBatch
        {
            private readonly int _start;
            private readonly int _end;
            private readonly CloudStatisticsMessage[] _statistics;
            private readonly string _hwid;

            public StatisticsBatch(string hardwareId,
                                   CloudStatisticsMessage[] statistics,
                                   int start,
                                   int end)
            {
                _hwid = hardwareId;
                _statistics = statistics;
                // Clamping end to the array length, and start to end, keeps Size non-negative for
                // the ranges the constructor loop produces.
                _end = end > statistics.Length
                           ? statistics.Length
                           : end;
                _start = start > _end
                             ? _end
                             : start;
            }

            public NewStatisticsRequest BuildRequest()
            {
                var req = new NewStatisticsRequest { HardwareId = _hwid };

                req.Messages = new NewStatisticsRequest.Message[Size];

                for (int i = 0; i < req.Messages.Length; i++)
                {
                    // Request index i maps to array index i + _start, so the request holds exactly
                    // Size consecutive entries.
                    var entry = _statistics[i + _start];

                    // The wire message's ProgramId is a plain int, so an entry whose ProgramId is
                    // null is sent as -1.
                    req.Messages[i] = new NewStatisticsRequest.Message
                    {
                        Type = entry.Type,
                        Content = entry.Content,
                        EmissionDatetime = entry.EmissionDateTimeString,
                        ProgramId = entry.ProgramId ?? -1// -1 if programid is null
                    };
                }

                return req;
            }

            public int Size => _end - _start;

            public override string ToString()
            {
                // Used in the error logs; the second number is the exclusive end.
                return string.Format("[{0}, {1}]", _start, _end);
            }

            public IEnumerable<CloudStatisticsMessage> OriginalChunk()
            {
                // A deferred LINQ query over the shared array, evaluated only when
                // StoreEntriesLocally enumerates it.
                return _statistics.Skip(_start).Take(Size);
            }
        }
    }
}
