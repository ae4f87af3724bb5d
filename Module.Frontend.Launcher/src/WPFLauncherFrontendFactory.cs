/*
 * Adapts FrontendFactory callbacks to a WPF MainWindow that runs on its own thread. The
 * constructor starts a named SafeThread, which creates the Application and the window, wires the
 * window's four request events to the matching Request handlers and runs the message loop. The
 * constructor itself blocks until the window-ready event is set. Each override then calls straight
 * into _mainWindow, some after the base implementation, so a callback made before the window
 * exists would fail.
 */
using System.Collections.Generic;
using Factory.Base;
using System.Windows;
using Utils.Logging;
using ZenvoNor.Logging;
using System.Windows.Threading;
using Utils;

namespace Module.Frontend.Launcher
{
    public class WPFLauncherFrontendFactory : FrontendFactory
    {
        private MainWindow _mainWindow;

        public WPFLauncherFrontendFactory()
        {
            var windowReadyEvent = new AtrManualResetEvent(false);
            // WPF objects belong to the thread that creates them, so the Application, the window
            // and the message loop all live on this thread.
            new SafeThread("Launcher frontend main", () =>
            {
                try
                {
                    Application app = new Application();
                    _mainWindow = new MainWindow(windowReadyEvent);
                    _mainWindow.RequestProgramStart += RequestProgramStart;
                    _mainWindow.RequestClientRestart += RequestClientRestart;
                    _mainWindow.RequestDeviceShutdown += RequestDeviceShutdown;
                    _mainWindow.RequestDeviceGroupShutdown += RequestDeviceGroupShutdown;
                    app.Run(_mainWindow);
                }
                finally
                {
                    // Runs when app.Run returns or throws, so closing the window or a UI-thread
                    // failure always triggers exit.
                    TriggerExit();
                }
            }).Start();
            // Blocks the constructing thread until the event handed to MainWindow is set; if it is
            // never set, construction never returns.
            windowReadyEvent.WaitOne();
            windowReadyEvent.Dispose();
        }

        public override void OnEventEnded(CloudEvent evt)
        {
            _mainWindow.EventEnded(evt);
        }

        public override void OnEventStarted(CloudEvent evt)
        {
            _mainWindow.EventStarted(evt);
        }

        public override void OnMainTaskChanged(string name)
        {
            base.OnMainTaskChanged(name);
            _mainWindow.SetMainTask(name);
        }

        public override void OnMessageLogged(CloudLogMessage msg)
        {

            // Messages whose level is above LocalLogLevel are dropped. Only those at or below it
            // reach the window.
            if (msg.LogLevel > LocalLogLevel)
            {
                return;
            }

            _mainWindow.Log(msg.EmissionDatetime, msg.Content, msg.LogLevel);
        }

        /// <summary>
        /// Only the base handling runs; the window is not told.
        /// </summary>
        public override void OnNumProcessRunningChanged(int numRunningProcesses)
        {
            base.OnNumProcessRunningChanged(numRunningProcesses);
        }

        public override void OnServerConnectionStatusChanged(bool reachable, string status)
        {
            base.OnServerConnectionStatusChanged(reachable, status);
            _mainWindow.SetConnectionStatus(reachable, status);
        }

        public override void OnSubTaskChanged(string name)
        {
            base.OnSubTaskChanged(name);
            _mainWindow.SetSubTask(name);
        }

        public override void SetVersionNumber(string version)
        {
            _mainWindow.SetVersionNumber(version);
        }
        public override void SetHardwareId(string hardwareId)
        {
            _mainWindow.SetHardwareId(hardwareId);
        }
        public override void SetShutdownEnabled(bool shutdownEnabled)
        {
            _mainWindow.SetShutdownEnabled(shutdownEnabled);
        }
        public override void SetShutdownGroupEnabled(bool shutdownGroupEnabled)
        {
            _mainWindow.SetShutdownGroupEnabled(shutdownGroupEnabled);
        }

        public override void OnProgramsConfigChanged(List<ProgramInfo> programs)
        {
            _mainWindow.OnProgramsConfigChanged(programs);
        }
        public override void OnSkinConfigChanged(string config)
        {
            _mainWindow.OnSkinConfigChanged(config);
        }

        public override void OnProgramUpdateStatusChanged(int programId, ProgramUpdateStatus status, string progressInfo = "")
        {
            _mainWindow.OnProgramUpdateStatusChanged(programId, status, progressInfo);
        }
        public override void OnProgramRunningStatusChanged(int programId, ProgramRunningStatus status)
        {
            _mainWindow.OnProgramRunningStatusChanged(programId, status);
        }

        /// <summary>
        /// Calls Close directly from whatever thread invokes it.
        /// </summary>
        public override void Close()
        {
            _mainWindow.Close();
        }
    }
}
