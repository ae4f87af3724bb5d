/*
 * Filters log messages for bursts and repeats, then passes the ones that get through to
 * MessageLogged subscribers. It also raises start and end notifications for cloud events. Every
 * Log overload builds a CloudLogMessage and sends it through FireLogMessage, which asks IsSpam
 * whether to drop it. IsSpam keeps all its filter state in static fields guarded by one lock, so
 * callers on any thread share one rate estimate, blacklist and recent-message buffer.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using ZenvoNor.Logging;

namespace Utils.Logging
{
    public static class Logger
    {
        /// <summary>
        /// The events start with an empty handler, so they can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public static event Action<CloudLogMessage> MessageLogged = _ => { };
        public static event Action<CloudEvent> EventStarted = _ => { };
        public static event Action<CloudEvent> EventEnded = _ => { };

        /// <summary>
        /// Ring of the last 32 messages stored as new. Empty slots stay null, and IsSimilarTo
        /// treats null as not similar.
        /// </summary>
        private static readonly CloudLogMessage[] _nospamMessageBuffer = new CloudLogMessage[32];
        private static readonly Stopwatch _nospamTimer = Stopwatch.StartNew();
        private static readonly object _nospamSyncRoot = new object();

        private static readonly Stopwatch _timeSinceLastMessage = Stopwatch.StartNew();
        private static readonly Stopwatch _tooManyMessagesBlacklistTimer = new Stopwatch();

        private static int _nospamMessageBufferHead;
        private static int _nospamFilterCount;
        private static double _messagesPerSecond;
        private static int _messageBurstCount;

        private static bool IsSpam(CloudLogMessage msg)
        {
            // Debug messages should always show
            if (msg.LogLevel == LogLevel.Debug)
				return false;

            lock (_nospamSyncRoot)
            {
                // Track if messages are coming to quickly, if too many, block messages and toss out a warning message   
                _messagesPerSecond = _messagesPerSecond * 0.9 + (1.0 / _timeSinceLastMessage.Elapsed.TotalSeconds) * (1.0 - 0.9);
                // The burst count builds up while messages keep arriving at a high rate; it is
                // reset further down once the rate has dropped, and here once a burst has been
                // caught, so only another 100 messages extend the blacklist.
                if (_messagesPerSecond > 0.5 && ++_messageBurstCount > 100)
                {
                    if (!_tooManyMessagesBlacklistTimer.IsRunning)
                    {
                        var warningMsg = new CloudLogMessage(LogLevel.Warning, "Enabled message log anti-burst protection! Consider writing less messages!", DateTime.Now);
                        // The warning is raised directly on MessageLogged, bypassing the filter,
                        // and only when the blacklist was not already running.
                        MessageLogged(warningMsg);
                    }
                    _tooManyMessagesBlacklistTimer.Restart();
                    _messageBurstCount = 0;
                }

                // if there is a too-many-messages situation, we have a temporary blacklist
                if (_tooManyMessagesBlacklistTimer.IsRunning)
                {
                    // Blocked messages return before _timeSinceLastMessage is restarted, so the
                    // measured gap keeps growing while the blacklist lasts.
                    if (_tooManyMessagesBlacklistTimer.Elapsed.TotalSeconds < 10)
                        // block this message
                        return true;
                    // enough time passed, stop timer and reset counter
                    _tooManyMessagesBlacklistTimer.Stop();
                    // Zeroing the rate makes the check below reset the burst count as well.
                    _messagesPerSecond = 0.0;
                }

                if (_messagesPerSecond <= 0.5)
                    _messageBurstCount = 0;
                _timeSinceLastMessage.Restart();

                // The window counts from the last message stored as new, not from the last repeat.
                // Once 10 s pass without a new message, a repeat is stored again and the counter
                // resets.
                bool hasSimilarMessage = _nospamMessageBuffer.Any(msg.IsSimilarTo);
                if (_nospamTimer.ElapsedMilliseconds < 10000 && hasSimilarMessage)   
                {
                    _nospamFilterCount++;
                    // The first nine repeats still pass. The tenth is replaced by the warning, and
                    // every later one is dropped.
                    if (_nospamFilterCount == 10) // send a warning message once, avoid recursing too deep by emitting warning itself
                    {
                        var spamWarningMsg = new CloudLogMessage(LogLevel .Warning, "Enabled message log anti-spam protection! Consider writing less similar messages in short intervals...", DateTime.Now);
                        MessageLogged(spamWarningMsg);
                        return true;
                    }
                    if (_nospamFilterCount > 10)
                        return true;
                }
                else
                {
                    // The head is advanced before writing, so the first stored message lands in
                    // slot 1, and the oldest entry is overwritten once the ring is full.
                    if (++_nospamMessageBufferHead == _nospamMessageBuffer.Length)
                        _nospamMessageBufferHead = 0;
                    _nospamMessageBuffer[_nospamMessageBufferHead] = msg;
                    _nospamFilterCount = 0;
                    _nospamTimer.Restart();
                }
            }
            
            return false;
        }

        public static void FireLogMessage(CloudLogMessage msg)
        {
            if (IsSpam(msg))
                return;

            MessageLogged(msg);
        }

        public static void Log(LogLevel level, string format, params object[] args)
        {
            // The text goes through string.Format only when arguments are given, so a message
            // containing braces but no arguments is kept as written.
            FireLogMessage(new CloudLogMessage(level, (args.Length != 0) ? string.Format(format, args) : format, DateTime.Now));
        }
        public static void Log(LogLevel level, DateTime emissionDateTime, int? blsProgramId, string format, params object[] args)
        {
            FireLogMessage(new CloudLogMessage(level, (args.Length != 0) ? string.Format(format, args) : format, emissionDateTime, blsProgramId));
        }

        public static void Log(LogLevel level, Exception ex)
        {
            var sb = new StringBuilder();
            var curEx = ex;
            // Walks the InnerException chain, writing the type, message and stack trace for each
            // level. A null exception yields empty content.
            while (curEx != null)
            {
                sb.AppendLine(curEx.GetType().FullName + ": " + curEx.Message);
                sb.AppendLine(curEx.StackTrace);
                curEx = curEx.InnerException;
                if (curEx != null)
                    sb.AppendLine("--- Inner exception:");
            }
            FireLogMessage(new CloudLogMessage(level, sb.ToString(), DateTime.Now));
        }

        public static void LogLocalOnly(LogLevel level, string format, params object[] args)
        {
            FireLogMessage(new CloudLogMessage(level, (args.Length != 0) ? string.Format(format, args) : format, DateTime.Now, false));
        }

        public static CloudEvent BeginEvent(CloudEventType type, int? programId = null)
        {
            var evt = new CloudEvent(type, programId);
            EventStarted(evt);
            return evt;
        }

        public static void EndEvent(CloudEvent cloudEvent, bool success, string debugInfo = null)
        {
            // End runs before EventEnded is raised, so handlers receive the event after it has
            // been ended.
            cloudEvent.End(success, debugInfo);
            EventEnded(cloudEvent);
        }
    }
}
