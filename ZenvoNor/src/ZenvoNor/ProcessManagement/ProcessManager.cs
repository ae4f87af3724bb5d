using System;
using System.Collections.Generic;
using System.Linq;
using PelraNo;
using ZenvoNor.ProcessManagement.Packages;
using DalleVio;
using Factory;
using Factory.Base;
using Utils.Logging;
using LogLevel = Utils.Logging.LogLevel;

namespace ZenvoNor.ProcessManagement
{
    /// <summary>
    /// Holds the managed applications and drives their lifecycle; every access to the list goes
    /// through _managedProcessesSync, so callers may use it from several threads.
    /// </summary>
    public class ProcessManager
    {
        private readonly Action _raiseRebootSignal;

        private readonly List<ManagedProcess> _managedProcesses = new List<ManagedProcess>();
        private readonly object _managedProcessesSync = new object();

        public ProcessManager(Action raiseRebootSignal)
        {
            _raiseRebootSignal = raiseRebootSignal;

            // Touching the singleton forces the serializer to be built here, before any process
            // starts, rather than on first use.
            var _ = Serializer.Instance;
        }

        /// <summary>
        /// The process is started at once under the lock; a start failure is logged and the process
        /// stays in the list, so Pulse retries it as a restart.
        /// </summary>
        public void Add(int blsProgramId, string name, IProcess process, bool autoRestart, bool usesComChannel, IList<Package> packages)
        {
            var configured_process = new ManagedProcess(blsProgramId, name, process, autoRestart, usesComChannel);

            foreach (var package in packages)
            {
                configured_process.AddPackage(package);
            }

            lock (_managedProcessesSync)
            {
                _managedProcesses.Add(configured_process);
                Logger.Log(LogLevel.Info, "Starting process for the first time: {0}", configured_process);
                FactoryBinder.Frontend.OnSubTaskChanged($"Launching {configured_process.Name}...");
                try
                {
                    configured_process.Start();
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, "Failed to start process:");
                    Logger.Log(LogLevel.Error, e);
                }
            }

            // The restart handler is hooked only after the first start, so a reboot request raised
            // during that start is not forwarded.
            configured_process.OnRestartRequest += SignalRestart;
        }

        /// <summary>
        /// Forwards a reboot request from the process to the host and always reports success, even
        /// though the reboot itself happens elsewhere.
        /// </summary>
        private void SignalRestart(ManagedProcess process, RebootMessage rebootMessage, RebootMessageResult result)
        {
            Logger.Log(LogLevel.Info, DateTime.Now, process.BlsProgramId, "Reboot request received. Reason : " + rebootMessage.Reason);
            _raiseRebootSignal.Invoke();
            result.Success = true;
        }

        public void StopByBlsProgramId(int[] ids, string reason)
        {
            // A null or empty id array is a no-op.
            if (ids == null || ids.Length < 1) { return; }                        
            lock (_managedProcessesSync)
            {
                // The matches are copied to an array first, because removing from the list while
                // enumerating the query would throw.
                var processesToStop = _managedProcesses.Where(x => ids.Contains(x.BlsProgramId)).ToArray();                
                foreach (var p in processesToStop)
                {
                    // The entry is removed before it is stopped, so a failing stop still leaves it
                    // unmanaged; Dispose runs even when the stop threw.
                    _managedProcesses.Remove(p);
                    TryStopProcess(p, ProcessExitStatus.NormalExit, reason);
                    p.Dispose();
                }
            }
        }


        public void StopByBlsProgramId(int id, string reason)
        {            
            lock (_managedProcessesSync)
            {
                // Only the first process with this id is stopped; duplicates, if any, stay
                // managed.
                var processToStop = _managedProcesses.FirstOrDefault(x => x.BlsProgramId == id);
                if (processToStop == null) { return; }
                _managedProcesses.Remove(processToStop);
                TryStopProcess(processToStop, ProcessExitStatus.NormalExit, reason);
                processToStop.Dispose();                
            }


        }

        /// <summary>
        /// An idle process gets its packages replaced and updated at once. A running one is only
        /// flagged, and updating processes and unknown ids are ignored.
        /// </summary>
        public void NotifyReconfigureByBlsProgramId(int id, PelraNo.GetClientConfigResult.Program programInfo, IList<Package> packages, bool restartRequired)
        {
            lock (_managedProcessesSync)
            {
                var slave_process = _managedProcesses.FirstOrDefault(x => x.BlsProgramId == id);

                if (slave_process != null)
                {
                    if (!slave_process.IsRunning && !slave_process.IsUpdating)
                    {
                        slave_process.AutoRestart = programInfo.RestartOnFailure;
                        slave_process.RemoveAllPackages();
                        foreach (var package in packages)
                        {
                            slave_process.AddPackage(package);
                        }
                        slave_process.ForceUpdatePackages(false);
                    }
                    else
                    {
                        if (slave_process.IsRunning)
                        {
                            slave_process.AutoRestart = programInfo.RestartOnFailure;
                            // A pending update is not replaced, so packages passed here are
                            // dropped until the earlier update is applied.
                            if (slave_process.UpdateAvailable)
                            {
                                Logger.Log(LogLevel.Warning, "Skipping update for BLS program id={0}: there was already an update available",
                                    slave_process.BlsProgramId);
                            }
                            else if (restartRequired || packages.Any(p => p.GetUpdateStatus() == Package.UpdateStatus.UpdateAvailable))
                            {
                                slave_process.NotifyUpdateAvailable(restartRequired, packages);
                            }
                        }                        
                    }
                }
            }
        }


        public bool IsManagingByBlsProgramId(int id)
        {
            lock (_managedProcessesSync)
            {
                return (_managedProcesses.Any(x => x.BlsProgramId == id));
            }
        }

        /// <summary>
        /// Stops and disposes every process, then empties the list; a stop that throws is logged
        /// and the loop goes on.
        /// </summary>
        public void Stop()
        {
            lock (_managedProcessesSync)
            {
                if (_managedProcesses.Count > 0)
                {
                    Logger.Log(LogLevel.Info, "Killing all managed processes...");
                }
                foreach (var p in _managedProcesses)
                {
                    TryStopProcess(p, ProcessExitStatus.NormalExit, "Stopping all running processes");
                    p.Dispose();
                }
                _managedProcesses.Clear();
            }
        }

        /// <summary>
        /// Exceptions are swallowed so one bad process cannot abort a stop loop; the front end is
        /// told NotRunning only when the stop succeeded.
        /// </summary>
        private void TryStopProcess(ManagedProcess managedProcess, ProcessExitStatus status, string reason)
        {
            try
            {
                managedProcess.Stop(status, reason);
                FactoryBinder.Frontend.OnProgramRunningStatusChanged(managedProcess.BlsProgramId, ProgramRunningStatus.NotRunning);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "Failed to stop managed process:");
                Logger.Log(LogLevel.Error, e);
            }
        }

        public int NumRunningProcesses
        {
            get
            {
                lock (_managedProcessesSync)
                {
                    return _managedProcesses.Count(x => x.IsRunning);
                }
            }
        }

        /// <summary>
        /// One watchdog tick: pulses each process, drops those that ended with restart disabled,
        /// and restarts the rest.
        /// </summary>
        public void Pulse()
        {
            FactoryBinder.Frontend.OnMainTaskChanged("Managing processes");

            lock (_managedProcessesSync)
            {
                bool managed_process_changed = false;
                // Iterates over a copy because processes may be removed from the list inside the
                // loop.
                foreach (var managed_process in _managedProcesses.ToArray())
                {
                    managed_process.Pulse();
                    if (managed_process.IsRunning)
                    {
                        Logger.Log(LogLevel.Debug, "Watchdog value: {0:0.000}Hz", managed_process.UpdateFrequency);
                    }
                    // NumRestarts > 0 means the process has been started before, so a process that
                    // never ran is not dropped here.
                    if (!managed_process.IsRunning && !managed_process.AutoRestart && managed_process.NumRestarts > 0 && !managed_process.IsUpdating)
                    {
                        Logger.Log(LogLevel.Warning, "Process no longer managed (restart disabled): {0}", managed_process);
                        // The lock is reentrant for the same thread, so nesting it inside the
                        // outer lock cannot deadlock.
                        lock (_managedProcessesSync)
                        {
                            var status = managed_process.ExitStatus;
                            var normally = status == ProcessExitStatus.NormalExit ? "normally" : "";
                            TryStopProcess(managed_process, status, $"Process has stopped {normally}(Autorestart disabled)");

                            _managedProcesses.Remove(managed_process);
                            managed_process.Dispose();
                        }
                    }
                    else if (!managed_process.IsRunning && (managed_process.AutoRestart && !managed_process.IsUpdating || managed_process.TestRestartOnce()))
                    {
                        // A process that ran before is stopped as Failed first, so it is cleaned
                        // up before the new start.
                        if (managed_process.NumRestarts > 0)
                        {
                            TryStopProcess(managed_process, ProcessExitStatus.Failed, "Process must be restarted");
                        }
                        FactoryBinder.Frontend.OnSubTaskChanged($"Restarting {managed_process.Name}...");
                        managed_process_changed = true;
                        Logger.Log(LogLevel.Info, "Restarting process ({1}): {0}", managed_process, managed_process.NumRestarts);
                        try
                        {
                            managed_process.Start();
                        }
                        catch (Exception e)
                        {
                            Logger.Log(LogLevel.Error, "Failed to start process:");
                            Logger.Log(LogLevel.Error, e);
                        }

                        // The process is dropped once NumFailedStarts exceeds 3, so the fourth
                        // failed start in a row is the last try.
                        if (!managed_process.IsRunning && managed_process.NumFailedStarts > 3)
                        {
                            Logger.Log(LogLevel.Error, "Failed to start process too many times! Giving up...");
                            lock (_managedProcessesSync)
                            {
                                TryStopProcess(managed_process, ProcessExitStatus.Failed, "Failed to start process too many consecutive times");
                                _managedProcesses.Remove(managed_process);
                                managed_process.Dispose();
                            }
                        }
                    }
                }

                if (!managed_process_changed)
                {
                    if (_managedProcesses.Count > 0)
                    {
                        FactoryBinder.Frontend.OnSubTaskChanged("Watching applications...");
                    }
                    else
                    {
                        FactoryBinder.Frontend.OnSubTaskChanged("No application to manage!");
                    }
                }
                // Reading the property re-takes the same lock, which is allowed because the lock
                // is reentrant.
                FactoryBinder.Frontend.OnNumProcessRunningChanged(NumRunningProcesses);
            }
        }

    }
}
