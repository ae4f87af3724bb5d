using System;
using System.Collections.Generic;
using Utils.Logging;
using ZenvoNor.Logging;

namespace Factory.Base
{
    /// <summary>
    /// What the client core tells its frontend, and what the frontend asks of the core. This base
    /// keeps the last task, server status and process count, and serves as the frontend when no
    /// module is bound; modules override what they show.
    /// </summary>
    public class FrontendFactory
    {
        /// <summary>
        /// Log lines of a level above this (less severe) are not shown.
        /// </summary>
        public LogLevel LocalLogLevel { get; set; } = LogLevel.Info;

        public string MainTask { get; private set; }
        public string SubTask { get; private set; }
        public bool ServerReachable { get; private set; }
        public string ServerStatus { get; private set; }
        public int NumProcessRunning { get; private set; }

        /// <summary>
        /// Raised once the frontend ends (its window closed).
        /// </summary>
        public event Action Exit = () => { };

        public event Action<int> ProgramStartRequested = _ => { };
        public event Action ClientRestartRequested = () => { };
        public event Action DeviceShutdownRequested = () => { };
        public event Action DeviceGroupShutdownRequested = () => { };

        protected void TriggerExit() => Exit();

        protected void RequestProgramStart(int programId) => ProgramStartRequested(programId);

        protected void RequestClientRestart() => ClientRestartRequested();

        protected void RequestDeviceShutdown() => DeviceShutdownRequested();

        protected void RequestDeviceGroupShutdown() => DeviceGroupShutdownRequested();

        public virtual void OnMainTaskChanged(string name) => MainTask = name;

        public virtual void OnSubTaskChanged(string name) => SubTask = name;

        public void OnSubTaskChanged(string format, params object[] args) => OnSubTaskChanged(string.Format(format, args));

        public virtual void OnServerConnectionStatusChanged(bool reachable, string status)
        {
            ServerReachable = reachable;
            ServerStatus = status;
        }

        public virtual void OnNumProcessRunningChanged(int numRunningProcesses) => NumProcessRunning = numRunningProcesses;

        public virtual void OnMessageLogged(CloudLogMessage message) {}

        public virtual void OnEventStarted(CloudEvent evt) {}

        public virtual void OnEventEnded(CloudEvent evt) {}

        public virtual void SetVersionNumber(string version) {}

        public virtual void SetHardwareId(string hardwareId) {}

        public virtual void SetShutdownEnabled(bool shutdownEnabled) {}

        public virtual void SetShutdownGroupEnabled(bool shutdownGroupEnabled) {}

        public virtual void OnProgramsConfigChanged(List<ProgramInfo> programs) {}

        public virtual void OnSkinConfigChanged(string config) {}

        public virtual void OnProgramUpdateStatusChanged(int programId, ProgramUpdateStatus status, string progressInfo = "") {}

        public virtual void OnProgramRunningStatusChanged(int programId, ProgramRunningStatus status) {}

        public virtual void Close() => TriggerExit();
    }
}
