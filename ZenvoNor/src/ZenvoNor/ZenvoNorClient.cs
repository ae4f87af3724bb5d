using System;
using System.Collections.Concurrent;
using System.Linq;
using Factory;
using LanneTor;
using Utils.Logging;
using ZenvoNor.Behaviors;

namespace ZenvoNor
{
    /// <summary>
    /// The client: binds the frontend and OS modules that the exe's config names, wires the logger,
    /// the events and the frontend's requests, then runs the behaviour tree over one State until it
    /// is stopped.
    /// </summary>
    public class ZenvoNorClient
    {
        public class ConfigData
        {
            /// <summary>
            /// Folder of the client's own ZalteLor storage, used by the self-update.
            /// </summary>
            public string ClientZalteLorDir = "ClientZalteLor";
        }

        private static string _hardwareId;

        public static ZenvoNorClient Instance { get; private set; }

        public static string HardwareId => _hardwareId ?? (_hardwareId = HardwareIdManager.ComputeHardwareId());

        public readonly ConfigData Config;

        /// <summary>
        /// Set to start the client again once the tree has stopped.
        /// </summary>
        public bool RestartClientOnTreeRootStopped { get; set; }

        private readonly State _state = new State();

        /// <summary>
        /// Program starts asked for by the frontend (on its UI thread), started from the run loop.
        /// </summary>
        private readonly ConcurrentQueue<int> _requestedProgramStarts = new ConcurrentQueue<int>();

        public ZenvoNorClient(ConfigData config)
        {
            Config = config ?? new ConfigData();
            Instance = this;
        }

        public void Run()
        {
            FactoryBinder.Bind();
            FactoryBinder.OS.Init();
            var frontend = FactoryBinder.Frontend;

            Action<CloudLogMessage> logged = message =>
            {
                frontend.OnMessageLogged(message);
                _state.ServerApiManager?.QueueLog(message);
            };
            Action<Logging.CloudEvent> eventChanged = cloudEvent => _state.ServerApiManager?.QueueEvent(cloudEvent);
            Action<Logging.CloudEvent> eventStarted = frontend.OnEventStarted;
            Action<Logging.CloudEvent> eventEnded = frontend.OnEventEnded;
            Logger.MessageLogged += logged;
            Logger.EventStarted += eventStarted + eventChanged;
            Logger.EventEnded += eventEnded + eventChanged;

            frontend.SetVersionNumber(typeof(ZenvoNorClient).Assembly.GetName().Version.ToString());
            frontend.SetHardwareId(HardwareId);
            bool frontendEnded = false;
            Action frontendExit = () => { frontendEnded = true; Stop(); };
            frontend.Exit += frontendExit;
            frontend.ProgramStartRequested += _requestedProgramStarts.Enqueue;
            frontend.ClientRestartRequested += _state.ClientRestartRequired.Raise;
            frontend.DeviceShutdownRequested += _state.DeviceShutdownRequired.Raise;
            frontend.DeviceGroupShutdownRequested += _state.DeviceGroupShutdown.Raise;

            Logger.Log(LogLevel.Info, "ZenvoNor client {0} starting, hardware id {1}", typeof(ZenvoNorClient).Assembly.GetName().Version, HardwareId);
            TreeNode<State> root = new BehaviorsTree().TreeRoot;
            while (!_state.StopClient.TestAndReset())
            {
                try
                {
                    while (_requestedProgramStarts.TryDequeue(out var programId))
                        StartProgram(programId);
                    root.Run(_state);
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Debug, "Tree root run failed: {0}", ex.Message);
                }
            }

            Logger.Log(LogLevel.Info, "ZenvoNor client stopping...");
            _state.ProcessManager.Stop();
            if (_state.ClientStartingEvent != null)
                Logger.EndEvent(_state.ClientStartingEvent, true);
            _state.ServerApiManager?.Stop();
            _state.HttpRequestGeneralCancelToken.Cancel();
            frontend.Exit -= frontendExit;
            // A frontend that ended by itself (its window closed) is not closed again.
            if (!frontendEnded)
                frontend.Close();
            Logger.MessageLogged -= logged;
            Logger.EventStarted -= eventStarted + eventChanged;
            Logger.EventEnded -= eventEnded + eventChanged;

            if (RestartClientOnTreeRootStopped)
                FactoryBinder.OS.ClientRestart();
        }

        public void Stop()
        {
            _state.StopClient.Raise();
        }

        public void ForceManualClientUpdate()
        {
            _state.ClientUpdateRequired.Raise();
        }

        private void StartProgram(int programId)
        {
            var program = _state.ActiveServerConfig?.Programs.FirstOrDefault(p => p.Id == programId);
            if (program == null)
            {
                Logger.Log(LogLevel.Warning, "Cannot start program {0}: it is not in the configuration", programId);
                return;
            }
            LauncherBehaviors.StartProgram(program, _state);
        }
    }
}
