using System;

namespace ZenvoNor.Logging
{
    /// <summary>
    /// A tracked event: begun by Logger.BeginEvent and closed once by Logger.EndEvent; Success stays
    /// null while it runs.
    /// </summary>
    public class CloudEvent
    {
        public readonly CloudEventType Type;
        public readonly int? ProgramId;
        public readonly DateTime BeginDatetime;
        public DateTime? EndDatetime { get; private set; }
        public bool? Success { get; private set; }
        public string DebugInfo { get; private set; }

        public CloudEvent(CloudEventType type, int? programId = null)
        {
            Type = type;
            ProgramId = programId;
            BeginDatetime = DateTime.Now;
        }

        public void End(bool success, string debugInfo = null)
        {
            EndDatetime = DateTime.Now;
            Success = success;
            DebugInfo = debugInfo;
        }
    }
}
