/*
 * Holds the client's shared run state. It keeps signal flags that request updating, configuring,
 * restarting, rebooting, shutting down, announcing or stopping, plus the active and pending server
 * configuration and details of the last server API answer. The constructor sets every flag to its
 * starting value and creates the process manager, the download-failure stopwatch and the general
 * HTTP cancellation source.
 */
using Belsavan.ZalteLor;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Belsavan.HttpLibrary;
using System.Net.Http;

namespace ZenvoNor
{
    public sealed class State
    {
        internal ZenvoNor.Logging.CloudEvent ClientStartingEvent = null;

        public bool ClientUpdateApplied { get; internal set; } = false;
        public ZalteLorClient ClientUpdateReader { get; internal set; } = null;

        internal LanneTor.Signal ClientUpdateRequired = new LanneTor.Signal(true);
        internal LanneTor.Signal ClientConfigureRequired = new LanneTor.Signal(false);
        internal LanneTor.Signal ClientRestartRequired = new LanneTor.Signal(false);
        internal LanneTor.Signal DeviceRebootRequired = new LanneTor.Signal(false);
        internal LanneTor.Signal DeviceShutdownRequired = new LanneTor.Signal(false);
        internal LanneTor.Signal DeviceGroupShutdown = new LanneTor.Signal(false);
        internal LanneTor.Signal AnnounceToServer = new LanneTor.Signal(true);
        internal LanneTor.Signal StopClient = new LanneTor.Signal(false);

        internal bool ClientConfigured = false;
        internal string ServerId;

        public ProcessManagement.ProcessManager ProcessManager { get; private set; } = null;

        public CancellationTokenSource HttpRequestGeneralCancelToken { get; private set; } = null;

        internal readonly Dictionary<string, string> DynamicPathVars = new Dictionary<string, string>();

        /// <summary>
        /// A null manager gives false instead of throwing, so this can be read before any manager
        /// is created.
        /// </summary>
        public bool ServerApiManagerRunning => ServerApiManager != null && ServerApiManager.IsAlive;
        internal ServerApiManager ServerApiManager = null;

        internal string LastServerApiMessage { get; private set; }
        internal object LastServerApiData { get; private set; } = null;

        internal PelraNo.GetClientConfigResult ActiveServerConfig = null;
        internal PelraNo.GetClientConfigResult PendingServerConfig = null;

        /// <summary>
        /// Stores the answer's message and raw data first, then forwards the answer to the server
        /// API manager if one exists; with no manager, only the stored values change.
        /// </summary>
        internal void TrackServerApiCall<T>(ApiAnswer<T> answer) where T : class
        {
            LastServerApiMessage = answer.Message;
            LastServerApiData = answer.RawData;

            if (ServerApiManager != null)
                ServerApiManager.OnServerRequestPerformed(answer);
        }

        internal Stopwatch ConfigDownloadFailureSleepTimer { get; private set; } = null;
        internal int NumDownloadConfigAttempts { get; set; } = 0;


        public State()
        {
            ConfigDownloadFailureSleepTimer = new Stopwatch();
            // The update and announce flags are raised and the other six are reset, matching the
            // initial values passed when each signal field was created.
            ClientUpdateRequired.Raise();
            ClientConfigureRequired.TestAndReset();
            ClientRestartRequired.TestAndReset();
            DeviceRebootRequired.TestAndReset();
            DeviceShutdownRequired.TestAndReset();
            StopClient.TestAndReset();

            AnnounceToServer.Raise();
            DeviceGroupShutdown.TestAndReset();

            // The callback passed to the process manager raises the reboot flag, so that manager
            // requests a device reboot through the same shared signal.
            ProcessManager = new ProcessManagement.ProcessManager(
                () =>
                {
                    DeviceRebootRequired.Raise();
                }
            );

            HttpRequestGeneralCancelToken = new CancellationTokenSource();
        }
    }
}
