/*
 * Supervises one external program: starts and stops it through an IProcess, and for programs that
 * use a channel it opens a ClientApiServer whose port is written to a file in the program's
 * working directory. It owns the named Package set that the program reads assets and storage
 * directories from. Messages from the program arrive in ClientApiOnMessageReceived and go to one
 * callback per message type, and watchdog messages feed a ring of stopwatches that UpdateFrequency
 * averages. An update is a handshake: NotifyUpdateAvailable stores the new packages and tells the
 * program, the program answers with StartUpdateMessage, which raises a flag that the next Pulse
 * turns into ForceUpdatePackages. Shared flags are longs read and written through Interlocked, and
 * public entry points first check that the instance is not disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ZenvoNor.ClientApi;
using ZenvoNor.Logging;
using DalleVio;
using Factory;
using Factory.Base;
using Utils;
using Utils.Logging;
using LogLevel = Utils.Logging.LogLevel;
using Utils.Statistics;

namespace ZenvoNor.ProcessManagement
{
    /// <summary>
    /// Owns the packages added to it and the pending update packages; disposing it disposes both
    /// sets.
    /// </summary>
    internal class ManagedProcess : IDisposable
    {
        private readonly IProcess _process;
        /// <summary>
        /// Ring of 32 stopwatches, one per interval between watchdog messages; only the slot at
        /// _watchdogTimerIndex runs, and Stop resets them all.
        /// </summary>
        private readonly Stopwatch[] _watchdogPeriods;
        private int _watchdogTimerIndex;
        /// <summary>
        /// 1 while an update has been announced to the program and not yet accepted, rejected or
        /// cleared by Stop; 0 otherwise.
        /// </summary>
        private long _updateAvailableFlag;
        /// <summary>
        /// 1 when the pending update needs the program stopped before packages are replaced;
        /// written by NotifyUpdateAvailable and read by ForceUpdatePackages.
        /// </summary>
        private long _restartRequiredOnAvailableUpdateFlag;
        /// <summary>
        /// Packages waiting to replace _packages; held here until ForceUpdatePackages moves them
        /// in, or a later notification or Dispose disposes them.
        /// </summary>
        private IList<Package> _availableUpdatePackages;

        private readonly object _watchdogSyncRoot = new object();
        private readonly bool _usesComChannel;
        public readonly int BlsProgramId;
        /// <summary>
        /// Starts with an empty delegate so it can be raised without a null check; handlers may
        /// fill in the RebootMessageResult that is then sent back to the program.
        /// </summary>
        public event Action<ManagedProcess, RebootMessage, RebootMessageResult> OnRestartRequest = delegate { };

        /// <summary>
        /// Keyed by package name; the first package stored under a name keeps it.
        /// </summary>
        private readonly ConcurrentDictionary<string, Package> _packages = new ConcurrentDictionary<string, Package>();

        public bool UpdateAvailable => Interlocked.Read(ref _updateAvailableFlag) == 1;
        public bool AutoRestart { get; internal set; }
        public double UpdateFrequency
        {
            get
            {
                // Same lock as WatchdogMessageCallback, so the sum is not taken while the ring is
                // being rotated.
                lock (_watchdogSyncRoot)
                {
                    var timeout = TimeSpan.Zero;
                    foreach (var watch in _watchdogPeriods)
                    {
                        timeout += watch.Elapsed;
                    }
                    // Messages per second averaged over the ring: 32 periods summing to 16 seconds
                    // give 2. The running slot adds its partial period, so the value falls while
                    // the program stays silent.
                    return _watchdogPeriods.Length / timeout.TotalSeconds;
                }
            }
        }
        public int NumRestarts { get; private set; }
        public int NumFailedStarts { get; private set; }
        public string Name { get; private set; } = null;
        public ClientApiServer ClientApi { get; private set; }

        public ManagedProcess(int blsProgramId, string name, IProcess process, bool autoRestart, bool usesComChannel)
        {
            _process = process;
            AutoRestart = autoRestart;
            BlsProgramId = blsProgramId;
            Name = name;
            _usesComChannel = usesComChannel;

            _watchdogPeriods = new Stopwatch[32];
            // All stopwatches begin stopped; with the index at 0, the first watchdog message
            // starts slot 1, and slot 0 stays at zero until the ring wraps.
            for (var i = 0; i < _watchdogPeriods.Length; ++i)
            {
                _watchdogPeriods[i] = new Stopwatch();
            }
        }

        // The method will not overwrite any existing packages with the same name.
        // Instead, the caller remains responsible for disposing the rejected package.
        public void AddPackage(Package package)
        {
            if (!EnsureNotDisposed()) return;

            if (string.IsNullOrWhiteSpace(package.Name))
            {
                Logger.Log(LogLevel.Warning, "{0}.AddPackage: Empty package name for program id '{1}'", typeof(ManagedProcess).Name, BlsProgramId);
                return;
            }

            // TryAdd leaves the stored entry untouched on a duplicate name, so the rejected
            // package keeps its own disposal flag.
            if (!_packages.TryAdd(package.Name, package))
            {
                Logger.Log(LogLevel.Warning, "{0}.AddPackage: Duplicate package name: '{1}' for program id '{2}'. Will not overwrite package.", typeof(ManagedProcess).Name, package.Name, BlsProgramId);
                return;
            }

            // Since this package belongs to a managed process, it should not be disposed automatically.
            package.FlaggedForDisposal = false;
        }

        public void RemoveAllPackages()
        {
            if (!EnsureNotDisposed()) return;

            // Each package is disposed before the map is cleared.
            foreach (var package in _packages.Values)
            {
                package.Dispose();
            }

            _packages.Clear();
        }

        public string[] GetPackageNames()
        {
            // Returns null, not an empty array, on a disposed instance.
            if (!EnsureNotDisposed()) return null;
            return _packages.Keys.ToArray();
        }

        public bool ContainsPackage(string packageName)
        {
            if (!EnsureNotDisposed()) return false;

            if (string.IsNullOrWhiteSpace(packageName))
            {
                Logger.Log(LogLevel.Warning, "{0}.ContainsPackage: Empty package name for program id '{1}'", typeof(ManagedProcess).Name, BlsProgramId);
                return false;
            }

            return _packages.ContainsKey(packageName);
        }

        private long _isUpdatingFlag = 0;
        private long _restartOnceFlag = 0;

        public bool IsUpdating => Interlocked.Read(ref _isUpdatingFlag) == 1;
        private long _exitStatus;
        /// <summary>
        /// Start sets Failed for channel programs until a QuitMessage marks the exit as
        /// NormalUpdate; programs without a channel start as NormalExit.
        /// </summary>
        public ProcessExitStatus ExitStatus => (ProcessExitStatus)Interlocked.Read(ref _exitStatus);
        /// <summary>
        /// Reads and clears the restart request in one step, so only one caller sees true for each
        /// request raised in ForceUpdatePackages.
        /// </summary>
        internal bool TestRestartOnce()
        {
            return Interlocked.Exchange(ref _restartOnceFlag, 0) == 1;
        }

        /// <summary>
        /// Raised by StartUpdateMessageCallback when the program accepts an update; consumed by
        /// Pulse.
        /// </summary>
        private long _forceUpdatePackagesFlag;

        public void Pulse()
        {
            if (!EnsureNotDisposed()) return;

            // CompareExchange writes 0 only if the flag is 1 and returns the old value, so each
            // acceptance runs one update however often Pulse is called.
            if (Interlocked.CompareExchange(ref _forceUpdatePackagesFlag, 0, 1) == 1)
            {
                // Passes true so the package set stored by NotifyUpdateAvailable replaces the
                // current one.
                ForceUpdatePackages(true);
            }
        }

        public void ForceUpdatePackages(bool overridePackages)
        {
            if (!EnsureNotDisposed()) return;

            if (ClientApi != null)
            {
                Logger.Log(LogLevel.Info, "Sending UpdateStartedMessage to process {0}", _process);
                ClientApi.Send(new UpdateStartedMessage());
            }

            Logger.Log(LogLevel.Info, "Starting update for managed process {0}", _process);
            // IsUpdating reports true from here until the flag is cleared at the end.
            Interlocked.Exchange(ref _isUpdatingFlag, 1);
            var restartRequired = Interlocked.Read(ref _restartRequiredOnAvailableUpdateFlag) == 1;

            // The program is killed before any package is touched; after Stop, IsRunning is false,
            // so the loop below also updates packages without live-update support.
            if (restartRequired)
            {
                if (IsRunning)
                {
                    try
                    {
                        Stop(ProcessExitStatus.NormalUpdate, "Applying update - restart required");
                    }
                    catch (Exception e)
                    {
                        Logger.Log(LogLevel.Error, "***CRITICAL*** Failed to stop process in order to apply update:");
                        Logger.Log(LogLevel.Error, e);

                        // Rethrown so the caller sees the failure; no package has been changed at
                        // this point.
                        throw;
                    }
                }
            }

            if (overridePackages)
            {
                Logger.Log(LogLevel.Info, "Overriding managed process packages...");
                
                if (_availableUpdatePackages == null)
                {
                    Logger.Log(LogLevel.Error, "***CRITICAL*** Failed to override packages, because _availableUpdatePackages was null");
                    return;
                }

                // Old packages are disposed first, then the pending ones are added; AddPackage
                // clears their disposal flag again and rejects blank or duplicate names.
                RemoveAllPackages();
                foreach (var package in _availableUpdatePackages)
                {
                    AddPackage(package);
                }
                // The packages now live in _packages, so the list is dropped rather than disposed.
                _availableUpdatePackages = null;
            }

            Logger.Log(LogLevel.Info, "Updating out-of-date packages for managed process {0}", _process);
            var updateResult = true;
            foreach (var package in _packages)
            {
                var status = package.Value.GetUpdateStatus();

                // With the program still running, packages that cannot be updated live are skipped
                // and left as they are.
                if (IsRunning && !package.Value.SupportsLiveUpdates)
                {
                    continue;
                }

                if (status != Package.UpdateStatus.UpToDate)
                {
                    Logger.Log(LogLevel.Debug, "Forcing package update for process {0}: {1}", _process, package.Key);
                    // The progress callback does nothing and the fast manifest check is requested;
                    // the call returns when the package's update finishes.
                    var result = package.Value.Update((progressInfo, currentFilename) =>
                    {

                    }, /*fastManifestCheck: */true);

                    if (!result)
                    {
                        Logger.Log(LogLevel.Error, "Failed to update package for process {0}: {1}", _process, package.Key);
                    }

                    // A single failure makes the overall result false, but the remaining packages
                    // are still tried.
                    updateResult &= result;
                }
            }

            // After a restart-required update the channel was closed by Stop, so the completion
            // message is sent only for live updates.
            if (!restartRequired && ClientApi != null)
            {
                Logger.Log(LogLevel.Info, "Sending UpdateCompleteMessage to process {0}", _process);
                ClientApi.Send(new UpdateCompleteMessage());
            }

            // The restart is requested only if every attempted package updated; clearing
            // NumFailedStarts gives the restarted program a fresh count, and TestRestartOnce hands
            // the request out once.
            if (updateResult && restartRequired)
            {
                Logger.Log(LogLevel.Info, "Raising RestartOnceFlag for managed process {0}", _process);
                NumFailedStarts = 0;
                Interlocked.Exchange(ref _restartOnceFlag, 1);
            }

            Logger.Log(LogLevel.Info, "Update complete for managed process {0}", _process);
            Interlocked.Exchange(ref _isUpdatingFlag, 0);
        }

        public override string ToString()
        {
            return $"ManagedProcess: {_process}";
        }

        public void Start()
        {
            if(!EnsureNotDisposed())return;

            // Counted before the attempt, so failed starts also raise NumRestarts; Stop sets it
            // back to 0.
            ++NumRestarts;
            try
            {
                if (_usesComChannel)
                {
                    // A channel left from an earlier run is closed before a new one opens.
                    ClientApi?.Stop();

                    // Blocks the caller, polling every 100 ms, until no package is being updated,
                    // so the program does not start during a package update.
                    foreach (var package in _packages)
                    {
                        if (package.Value.IsUpdating)
                        {
                            Logger.Log(LogLevel.Warning, "Trying to start process {0}, but package {1} is updating. Wait for update completion...", _process, package.Key);

                            while (package.Value.IsUpdating)
                            {
                                Thread.Sleep(100);
                            }
                        }
                    }

                    // A new server for each start; its port goes into the port file so the program
                    // can connect to it.
                    ClientApi = new ClientApiServer();
                    ClientApi.MessageReceived+= ClientApiOnMessageReceived;

                    // Write port file:
                    if (!Directory.Exists(_process.WorkingDirectory))
                    {
                        Directory.CreateDirectory(_process.WorkingDirectory);
                    }

                    var currentDirectory = Path.GetFullPath(_process.WorkingDirectory);
                    var portFile = Path.Combine(currentDirectory, ApiClient.PortFilename);

                    try
                    {
                        // The port is written as decimal text; a failed write is logged and the
                        // start still goes ahead.
                        File.WriteAllText(portFile, ClientApi.Port + "");
                    }
                    catch (Exception e)
                    {
                        Logger.Log(LogLevel.Error, "Failed to write client API port file:");
                        Logger.Log(LogLevel.Error, e);
                    }

                    // Assumed failed until the program sends QuitMessage.
                    _exitStatus = (long)ProcessExitStatus.Failed;
                }
                else
                {
                    _exitStatus = (long)ProcessExitStatus.NormalExit;
                }

                // If this throws, the catch below counts a failed start and rethrows, and the new
                // ClientApi stays set.
                _process.Start();

                NumFailedStarts = 0;

                // The running event stays open until Stop ends it.
                _programRunningEvent = Logger.BeginEvent(CloudEventType.ProgramRunning, BlsProgramId);
            }
            catch
            {
                ++NumFailedStarts;
                throw;
            }
        }

        /// <summary>
        /// Each message goes to the first type test it passes, so the order of the tests matters
        /// for types related by inheritance; unknown types are logged and dropped.
        /// </summary>
        private void ClientApiOnMessageReceived(object msg)
        {
            if (!EnsureNotDisposed()) return;

            if (msg == null)
            {
                Logger.Log(LogLevel.Warning, "{0}: Received a NULL message from the process. Ignoring.", typeof(ManagedProcess).Name);
                return;
            }

            if (msg is WatchdogMessage)
            {
                WatchdogMessageCallback((WatchdogMessage)msg);
                return;
            }

            if (msg is LogMessage)
            {
                LogMessageCallback((LogMessage)msg);
                return;
            }

            if (msg is GetAssetMessage)
            {
                GetAssetMessageCallback((GetAssetMessage)msg);
                return;
            }

            if (msg is GetStorageDirectoryMessage)
            {
                GetStorageDirectoryMessageCallback((GetStorageDirectoryMessage)msg);
                return;
            }

            if (msg is GetProgramConfiguration)
            {
                GetProgramConfigurationCallback((GetProgramConfiguration)msg);
                return;
            }

            if (msg is HandshakeMessage)
            {
                HandshakeMessageCallback((HandshakeMessage)msg);
                return;
            }

            if (msg is StartUpdateMessage)
            {
                StartUpdateMessageCallback((StartUpdateMessage)msg);
                return;
            }

            if (msg is RejectUpdateMessage)
            {
                RejectUpdateMessageCallback((RejectUpdateMessage)msg);
                return;
            }

            if (msg is RebootMessage)
            {
                RebootMessageCallback((RebootMessage)msg);
                return;
            }

            if (msg is NewStatisticsMessage)
            {
                NewStatisticsMessageCallback((NewStatisticsMessage)msg);
                return;
            }

            if (msg is StatisticsMessage)
            {
                StatisticsMessageCallback((StatisticsMessage)msg);
                return;
            }

            if (msg is QuitMessage)
            {
                // Lets ExitStatus report a deliberate exit instead of the Failed value set in
                // Start.
                Interlocked.Exchange(ref _exitStatus, (long)ProcessExitStatus.NormalUpdate);
                return;
            }

            Logger.Log(LogLevel.Error, "{0}: Unknown or unsupported client message type: {1}", typeof(ManagedProcess).Name, msg.GetType().FullName);
        }

        private void StatisticsMessageCallback(StatisticsMessage msg)
        {
            // Legacy messages carry no type, so they are stored under the fixed type
            // LegacyStatistics; both kinds are tagged with this program's id.
            Statistics.Instance.AddEntry(new CloudStatisticsMessage("LegacyStatistics", msg.Data, msg.TimeStamp, BlsProgramId));
        }
        
        private void NewStatisticsMessageCallback(NewStatisticsMessage msg)
        {
            Statistics.Instance.AddEntry(new CloudStatisticsMessage(msg.Type, msg.Data, msg.TimeStamp, BlsProgramId));
        }

        private void RebootMessageCallback(RebootMessage msg)
        {
            var result = new RebootMessageResult();
            // Handlers run synchronously and may fill in result before it is sent back.
            OnRestartRequest(this, msg, result);

            if (ClientApi != null)
            {
                Logger.Log(LogLevel.Info, "Notify process that restart will occur: {0}", _process);
                ClientApi.Send(result);
            }
        }

        private void StartUpdateMessageCallback(StartUpdateMessage msg)
        {
            Logger.Log(LogLevel.Debug, "Managed process accepted the update request: {0}", _process);

            // Clears the pending flag only if it is set; an acceptance with nothing pending is
            // ignored.
            if (Interlocked.CompareExchange(ref _updateAvailableFlag, 0, 1) != 1)
            {
                Logger.Log(LogLevel.Warning, "Managed process accepted the update request, but there was no update available on client-side! Ignoring request for process: {0}", _process);
                return;
            }

            // The update itself runs on the next Pulse, not inside this callback.
            Interlocked.Exchange(ref _forceUpdatePackagesFlag, 1);
        }
        
        private void RejectUpdateMessageCallback(RejectUpdateMessage msg)
        {
            Logger.Log(LogLevel.Debug, "Managed process rejected the update request: {0}", _process);

            // A rejection only clears the pending flag; the stored update packages stay until the
            // next notification or Dispose.
            if (Interlocked.CompareExchange(ref _updateAvailableFlag, 0, 1) != 1)
            {
                Logger.Log(LogLevel.Warning, "Managed process rejected the update request, but there was no update available on client-side! Ignoring request for process: {0}", _process);
                return;
            }
        }

        private void HandshakeMessageCallback(HandshakeMessage msg)
        {
            var programClientApiVersion = msg.Version;
            var clientVersion = ApiClient.ProtocolVersion;
            // Only a program newer than this client is refused: program version 3 against client 2
            // stops the program, while program 2 against client 3 is accepted.
            if (clientVersion < programClientApiVersion)
            {
                Logger.Log(LogLevel.Error, "ZenvoNor Client API version mismatch detected! Program version is {0} but client version is {1}. Forcing manual client update...", programClientApiVersion, clientVersion);
                ZenvoNorClient.Instance.ForceManualClientUpdate();

                // AutoRestart is cleared before Stop so the incompatible program is not marked for
                // automatic restart.
                if (AutoRestart)
                {
                    Logger.Log(LogLevel.Warning, "Disabling autorestart for incompatible process: {0} ...", _process);
                    AutoRestart = false;
                }

                // Unhandled makes Stop end the running event as unsuccessful.
                Stop(ProcessExitStatus.Unhandled, "ZenvoNor Client API version mismatch");
            }
            else
            {
                Logger.Log(LogLevel.Debug, "Got API handshake message from process {0}. Program Version is {1} and client version is {2}. Supported.", _process, programClientApiVersion, clientVersion);
                FactoryBinder.Frontend.OnProgramRunningStatusChanged(BlsProgramId, ProgramRunningStatus.Running);
            }
        }

        private void GetAssetMessageCallback(GetAssetMessage msg)
        {
            // RequestId echoes the request's id so the program can match the reply to its request.
            var result = new GetAssetResultMessage
            {
                RequestId = msg.Id
            };

            // The first failing check sets the result: blank package name, blank asset name,
            // unknown package, package being updated, then the path lookup.
            if (string.IsNullOrWhiteSpace(msg.PackageName))
            {
                result.Result = GetAssetResultMessage.ResultEnum.EmptyPackageName;
            }
            else if (string.IsNullOrWhiteSpace(msg.AssetName))
            {
                result.Result = GetAssetResultMessage.ResultEnum.EmptyAssetName;
            }
            else if (!_packages.TryGetValue(msg.PackageName, out var package))
            {
                result.Result = GetAssetResultMessage.ResultEnum.PackageNotFound;
            }
            else if (package.IsUpdating)
            {
                result.Result = GetAssetResultMessage.ResultEnum.UpdateInProgress;
            }
            else
            {
                string fullPath;
                try
                {
                    fullPath = package.GetAssetFullPath(msg.AssetName);
                }
                catch (Exception e)
                {
                    // A throwing lookup is reported to the program as AssetNotFound, the same as a
                    // blank path.
                    Logger.Log(LogLevel.Warning, "{0}: package.GetAssetFullPath threw an exception (blsProgramId={1}, packageName={2}):", typeof(ManagedProcess).Name, BlsProgramId, msg.PackageName);
                    Logger.Log(LogLevel.Warning, e);
                    fullPath = null;
                }

                if (string.IsNullOrWhiteSpace(fullPath))
                {
                    result.Result = GetAssetResultMessage.ResultEnum.AssetNotFound;
                }
                else
                {
                    result.Result = GetAssetResultMessage.ResultEnum.Found;
                    result.FullPath = fullPath;
                }
            }

            ClientApi.Send(result);
        }

        private void GetStorageDirectoryMessageCallback(GetStorageDirectoryMessage msg)
        {
            var result = new GetStorageDirectoryResultMessage
            {
                RequestId = msg.Id
            };

            // Same order of checks as for assets, without the asset name; a package being updated
            // is refused rather than read mid-update.
            if (string.IsNullOrWhiteSpace(msg.PackageName))
            {
                result.Result = GetStorageDirectoryResultMessage.ResultEnum.EmptyPackageName;
            }
            else if (!_packages.TryGetValue(msg.PackageName, out var package))
            {
                result.Result = GetStorageDirectoryResultMessage.ResultEnum.PackageNotFound;
            }
            else if (package.IsUpdating)
            {
                result.Result = GetStorageDirectoryResultMessage.ResultEnum.UpdateInProgress;
            }
            else
            {
                result.Result = GetStorageDirectoryResultMessage.ResultEnum.Ok;
                result.StorageDirectory = package.GetStorageDirectory();
            }

            ClientApi.Send(result);
        }

        private void GetProgramConfigurationCallback(GetProgramConfiguration msg)
        {
            ClientApi.Send(new GetProgramConfigurationResult(BlsProgramId, Name, null));
        }

        private void LogMessageCallback(LogMessage msg)
        {
            // EmissionTicks becomes a DateTime, so the entry carries the time set by the program
            // rather than its arrival time.
            Logger.Log(msg.Level, new DateTime(msg.EmissionTicks), BlsProgramId, msg.Content);
        }

        /// <summary>
        /// Opened in Start; Stop ends it and sets it to null, so it is ended once per run.
        /// </summary>
        private CloudEvent _programRunningEvent;

        /// <summary>
        /// Kills the program, closes the channel and resets the watchdog ring and the restart count;
        /// failed starts keep counting until a start succeeds, so the process manager can give up.
        /// The running event ends as successful only for normal exit or normal update.
        /// </summary>
        public void Stop(ProcessExitStatus status, string reason)
        {
            if (!EnsureNotDisposed()) return;

            if (_process.IsRunning)
            {
                _process.Kill();
            }

            if (ClientApi != null)
            {
                ClientApi.Stop();
                ClientApi = null;
            }

            foreach (var watch in _watchdogPeriods)
            {
                watch.Reset();
            }

            if (_programRunningEvent != null)
            {
                var ok = (status == ProcessExitStatus.NormalExit || status == ProcessExitStatus.NormalUpdate);
                Logger.EndEvent(_programRunningEvent, ok, reason);
                _programRunningEvent = null;
            }

            NumRestarts = 0;


            // Clearing the pending flag makes a StartUpdate or RejectUpdate arriving after the
            // stop be ignored; the stored update packages are kept.
            Interlocked.Exchange(ref _updateAvailableFlag, 0);
        }

        public bool IsRunning => _process.IsRunning;

        /// <summary>
        /// Closes the current period and opens the next: at index 31 the slot is stopped, the index
        /// wraps to 0, and slot 0 restarts from zero, replacing the oldest period.
        /// </summary>
        public void WatchdogMessageCallback(WatchdogMessage message)
        {
            lock (_watchdogSyncRoot)
            {
                _watchdogPeriods[_watchdogTimerIndex].Stop();
                _watchdogTimerIndex = (_watchdogTimerIndex + 1) % _watchdogPeriods.Length;
                _watchdogPeriods[_watchdogTimerIndex].Restart();
            }
        }

        public void NotifyUpdateAvailable(bool restartRequired, IList<Package> packages)
        {
            if (!EnsureNotDisposed()) return;

            // Written before the duplicate check below, so a second call that is rejected still
            // changes the restart requirement.
            Interlocked.Exchange(ref _restartRequiredOnAvailableUpdateFlag, restartRequired ? 1 : 0);

            var alreadyPending = Interlocked.Exchange(ref _updateAvailableFlag, 1) != 0;
            // Only one notification may be pending; a second one before the program answers is
            // logged, and its packages are neither stored nor disposed here.
            if (alreadyPending)
            {
                Logger.Log(LogLevel.Error, "NotifyUpdateAvailable: Attempt to notify the process about a new update twice");
                return;
            }

            // Dispose the previously available update packages:
            if (_availableUpdatePackages != null)
            {
                // These come from an earlier notification that was rejected or never applied.
                foreach (var package in _availableUpdatePackages)
                {
                    package.Dispose();
                }
            }

            // Overwrite with the new packages
            _availableUpdatePackages = packages;

            // Ensure that these packages do not get disposed automatically:
            foreach (var package in _availableUpdatePackages)
            {
                package.FlaggedForDisposal = false;
            }

            // Notify the process:
            if (ClientApi != null)
            {
                Logger.Log(LogLevel.Info, "Notify process that an update is available: {0}", _process);
                ClientApi?.Send(new UpdateAvailableMessage { RestartRequired = restartRequired });
            }
            else
            {
                Logger.Log(LogLevel.Info, "{0}: ClientApi is null", nameof(NotifyUpdateAvailable));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool EnsureNotDisposed([CallerMemberName]string caller = null)
        {
            if(!IsDisposed)return true;

            Logger.Log(LogLevel.Error, "{0}: Attempt to call member {1} on a disposed reference", GetType().Name, caller);
            return false;
        }

        /// <summary>
        /// Has Dispose been called on this instance?
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Disposes all resources held by this object.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing.
            if (IsDisposed) return;
            // Runs before IsDisposed is set, since RemoveAllPackages returns without doing
            // anything on a disposed instance.
            RemoveAllPackages();

            if (_availableUpdatePackages != null)
            {
                // Dispose all packages made available for the update:
                foreach (var entry in _availableUpdatePackages)
                {
                    entry.Dispose();
                }
            }
            _availableUpdatePackages = null;

            IsDisposed = true;
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~ManagedProcess()
        {
            if (IsDisposed) return;

            Logger.Log(LogLevel.Info, "{0}: Finalized before being disposed", typeof(ManagedProcess).FullName);
            // Disposes the packages from the finalizer when Dispose was never called.
            Dispose();
        }
    }
}
