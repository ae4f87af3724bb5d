/*
 * Builds behavior-tree nodes over a shared State that obtain the client configuration, cache it as
 * XML, and apply it. TryConfigureClient runs GetConfig, which tries the caller's download node
 * with retries, then falls back to the cached file, and otherwise waits with a countdown and
 * fails. After a config is obtained, ApplyConfig creates the storage directory, resets the path
 * variables and runs ApplyConfigAction. State.PendingServerConfig holds a config just obtained,
 * and State.ActiveServerConfig holds the applied one. ApplyConfigAction promotes pending to active
 * and compares old and new program lists by Id to stop, reconfigure, update or start programs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenvoNor.Behaviors.Helpers;
using ZenvoNor.HttpServices;
using ZenvoNor.ProcessManagement;
using ZenvoNor.ProcessManagement.Packages;
using ZenvoNor.ServerApi;
using PelraNo;
using LanneTor;
using Factory;
using Factory.Base;
using Utils;
using Utils.Logging;
using static ZenvoNor.Behaviors.Helpers.TreeLog;

namespace ZenvoNor.Behaviors
{
    static class ConfigBehaviors
    {
        /// <summary>
        /// The name is relative, so it resolves against the process's current directory.
        /// CachePendingConfig writes it after every successful download, and TryGetCachedConfig
        /// reads it when downloading gives up.
        /// </summary>
        const string ConfigCacheFile = "config.cache.bin";

        /// <summary>
        /// Count handed to the RetryDecorator around the download cycle. With 2, at most two
        /// download attempts are made, each failure followed by a 2-second wait.
        /// </summary>
        internal const int MaxDownloadConfigAttempts = 2;
        /// <summary>
        /// Serves as both the countdown length shown to the frontend and the retry count of the
        /// one-second spinning loop. With 8, the loop runs about eight one-second waits before
        /// GetConfig fails.
        /// </summary>
        const int SleepTimeAfterGetConfigFailureSeconds = 8;

        /// <summary>
        /// The property is expression-bodied, so every access builds a fresh node tree. The
        /// condition reads ctx.ClientConfigured, which TryConfigureClient sets true only at the
        /// very end of a successful apply.
        /// </summary>
        public static TreeNode<State> EnsureConfigured =>
            new Decorator<State>("Client not configured", ctx => !ctx.ClientConfigured,
                new Sequence<State>("Client not configure warnings")
                {
                    Warning("Client is not configured! Trying to reconfigure..."),
                    SignalHelper.RaiseAction("ClientConfigureRequired", ctx => ctx.ClientConfigureRequired)
                });

        public static TreeNode<State> CachePendingConfig => new ActionNode<State>("Cache pending config", ctx =>
        {
            // Throws instead of writing a file when nothing is pending. After ApplyConfigAction
            // nulls PendingServerConfig, this node can only succeed again after a new download.
            if (ctx.PendingServerConfig == null) throw new Exception("ctx.PendingServerConfig is null");
            // File.Create overwrites an existing cache, so the file holds the most recently
            // downloaded config.
            using (var fs = File.Create(ConfigCacheFile))
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(GetClientConfigResult));
                serializer.Serialize(fs, ctx.PendingServerConfig);
            }
        });

        public static TreeNode<State> TryGetCachedConfig => new ActionNode<State>("Try get cached config", ctx =>
        {
            // File.OpenRead throws when no cache file exists, and there is no catch here.
            using (var fs = File.OpenRead(ConfigCacheFile))
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(GetClientConfigResult));
                ctx.PendingServerConfig = (GetClientConfigResult) serializer.Deserialize(fs);
                // A cached config is marked offline so that UpdatePackage skips network updates
                // and only checks local package integrity.
                ctx.PendingServerConfig.Online = false;
            }
        });

        /// <summary>
        /// The tryDownloadConfig node is expected to fill ctx.PendingServerConfig. ClientConfigured
        /// is cleared first, so a failure at any later step leaves it false. The second sequence is
        /// the selector's fallback that logs the failure.
        /// </summary>
        public static TreeNode<State> TryConfigureClient(TreeNode<State> tryDownloadConfig) => new Selector<State>("Try configure client")
        {
            new Sequence<State>("Try configure client sequence")
            {
                new ActionNode<State>("ClientConfigured = false", ctx => ctx.ClientConfigured = false),
                MainTaskChanged("Configuring client..."),
                GetConfig(tryDownloadConfig),
                // Configuration sequence
                Debug("Client configuration set"),
                new ActionNode<State>("Notify frontend that the configuration has changed", ctx =>
                {
                    // The frontend sees the new program list before it is applied, so the display
                    // updates even if applying later fails.
                    ConfigChanged(ctx.PendingServerConfig);
                }),
                MainTaskChanged("Applying configuration to client..."),
                ApplyConfig,
                Debug("Client configuration OK"),
                new ActionNode<State>("ClientConfigured = true", ctx => ctx.ClientConfigured = true),
                new ActionNode<State>("Notify frontend that the configuration has changed", ctx =>
                {
                    // This must read ActiveServerConfig, because ApplyConfigAction moved the
                    // pending config there and set PendingServerConfig to null.
                    ConfigChanged(ctx.ActiveServerConfig);
                })
            },
            new Sequence<State>("Configure client failure")
            {
                Warning("Client configure failure"),
                new ActionNode<State>("ClientConfigured = false", ctx => ctx.ClientConfigured = false)
            }
        };

        /// <summary>
        /// InitDynamicPathVars must run before ApplyConfigAction, because GetPackagesFromConfig
        /// resolves component storage paths against ctx.DynamicPathVars.
        /// </summary>
        public static TreeNode<State> ApplyConfig => new Sequence<State>("Apply Config")
        {
            // Create some neccessary directories if they don't already exist
            new Selector<State>("Storage directories creation")
            {
                new ActionNode<State>("Create Programs directory", ctx =>
                {
                    // Directory.CreateDirectory does nothing when the directory already exists.
                    // The negated Debug branch below runs only when this action fails.
                    Directory.CreateDirectory(Locales.Instance.LocalDataStoragePath);
                }),
                !Debug(
                    $"Failed to create programs storage directory at {Locales.Instance.LocalDataStoragePath}")
            },
            InitDynamicPathVars,
            new ActionNode<State>("Apply configuration", ApplyConfigAction)
        };

        /// <summary>
        /// Only display fields are copied to ProgramInfo. Launch settings such as Arguments or
        /// WorkingDirectory never reach the frontend. The shutdown-group control is enabled
        /// whenever ShutdownDeviceGroupHash is non-empty.
        /// </summary>
        static void ConfigChanged(GetClientConfigResult config)
        {
            FactoryBinder.Frontend.OnSkinConfigChanged(config.LauncherSkin);

            List<ProgramInfo> programs = new List<ProgramInfo>();
            // A null Programs array throws here.
            foreach (GetClientConfigResult.Program program in config.Programs)
            {
                programs.Add(new ProgramInfo()
                {
                    Id = program.Id,
                    Autostart = program.Autostart,
                    Name = program.Name,
                    Version = program.Version,
                    ThumbnailUrl = program.ThumbnailUrl,
                    LicenceInfo = program.LicenceInfo
                });
            }

            FactoryBinder.Frontend.OnProgramsConfigChanged(programs);
            FactoryBinder.Frontend.SetShutdownEnabled(config.ShowShutdownButton);
            FactoryBinder.Frontend.SetShutdownGroupEnabled(!string.IsNullOrEmpty(config.ShutdownDeviceGroupHash));
        }

        /// <summary>
        /// The previous program list is captured before ActiveServerConfig is overwritten, because
        /// every diff below compares against it.
        /// </summary>
        static void ApplyConfigAction(State ctx)
        {
            GetClientConfigResult.Program[] previousPrograms =
                ctx.ActiveServerConfig == null ? new GetClientConfigResult.Program[0] : ctx.ActiveServerConfig.Programs;
            ctx.ActiveServerConfig = ctx.PendingServerConfig;
            ctx.PendingServerConfig = null;

            // Programs that are new in this config are shown as Pending before any package work
            // starts, while the existing programs are processed first.
            foreach (GetClientConfigResult.Program pinfo in ctx.ActiveServerConfig.Programs.Where(p1 =>
                previousPrograms.All(p2 => !(p1.Id == p2.Id))))
            {

                FactoryBinder.Frontend.OnProgramUpdateStatusChanged(pinfo.Id, ProgramUpdateStatus.Pending);
            }

            ctx.ServerApiManager.LogLevelThreshold = ctx.ActiveServerConfig.LogLevel;

            // Stop all programs that are missing in the new config
            int[] removedProgramBlsIds = previousPrograms
                .Where(p1 => ctx.ActiveServerConfig.Programs.All(p2 => !(p1.Id == p2.Id))).Select(pinfo =>
                    pinfo.Id).ToArray();
            ctx.ProcessManager.StopByBlsProgramId(removedProgramBlsIds,
                "Applying new client config. This program has been removed in newest config.");

            // Loop through updated programs
            foreach (GetClientConfigResult.Program previousProgramInfo in previousPrograms.Where(p1 =>
                ctx.ActiveServerConfig.Programs.Any(p2 => p1.Id == p2.Id)))
            {
                Logger.Log(LogLevel.Info, "Checking existing application: {0}",
                    previousProgramInfo.PrettyString());
                
                // First cannot throw, because the Where above guarantees a matching Id. If Ids
                // repeat, the first match wins.
                GetClientConfigResult.Program programInfo =
                    ctx.ActiveServerConfig.Programs.First(x => x.Id == previousProgramInfo.Id);

                IList<Package> packages = GetPackagesFromConfig(programInfo, ctx);

                // Update the settings of the managed process
                if (ctx.ProcessManager.IsManagingByBlsProgramId(programInfo.Id))
                {
                    bool argumentsChanged = (previousProgramInfo.Arguments != programInfo.Arguments);
                    bool executionTargetChanged = (previousProgramInfo.ExecutionTarget != programInfo.ExecutionTarget);
                    bool workingDirectoryChanged =
                        (previousProgramInfo.WorkingDirectory != programInfo.WorkingDirectory);
                    // Component Ids are compared in order, with null treated as empty. Reordering
                    // the same components therefore counts as a change and forces a restart.
                    bool componentsChanged = !(previousProgramInfo.Components ?? new GetClientConfigResult.Program.Component[0]).Select((x) => x.Id)
                        .SequenceEqual((programInfo.Components ?? new GetClientConfigResult.Program.Component[0]).Select((x) => x.Id));
                    // A pending update on a package that cannot update live also forces a restart.
                    bool requiresRestart =
                        packages.Any(p => !p.SupportsLiveUpdates && p.GetUpdateStatus() == Package.UpdateStatus.UpdateAvailable);

                    bool restart = argumentsChanged || executionTargetChanged || workingDirectoryChanged ||
                                   componentsChanged || requiresRestart;

                    ctx.ProcessManager.NotifyReconfigureByBlsProgramId(programInfo.Id, programInfo, packages, restart);
                }
                else
                {
                    // Update all packages (if possible)
                    bool programReady = true;
                    // Only packages with an available update are touched. Because &= evaluates its
                    // right side, every such package is attempted even after one fails, and
                    // programReady ends false if any failed.
                    foreach (Package package in packages.Where(p =>
                        p.GetUpdateStatus() == Package.UpdateStatus.UpdateAvailable))
                        programReady &= UpdatePackage(package, programInfo, ctx);

                    if (!programReady)
                    {
                        // stay idle
                        FactoryBinder.Frontend.OnProgramUpdateStatusChanged(programInfo.Id, ProgramUpdateStatus.Failure);
                    }
                    else
                    {
                        FactoryBinder.Frontend.OnProgramUpdateStatusChanged(programInfo.Id, ProgramUpdateStatus.Idle);

                        // Start the program if set to autostart and not started already
                        if (programInfo.Autostart && !previousProgramInfo.Autostart &&
                            !ctx.ProcessManager.IsManagingByBlsProgramId(programInfo.Id))
                            LauncherBehaviors.StartProgram(programInfo, ctx);
                    }
                }

                // Garbage collect packages
                foreach (Package package in packages)
                {
                    // Only packages flagged for disposal are disposed here. The new-program loop
                    // instead disposes every package.
                    if (package.FlaggedForDisposal)
                        package.Dispose();
                }
            }

            // Loop through new programs
            foreach (GetClientConfigResult.Program programInfo in ctx.ActiveServerConfig.Programs.Where(p1 =>
                previousPrograms.All(p2 => !(p1.Id == p2.Id))))
            {
                Logger.Log(LogLevel.Info, "Checking new application: {0}", programInfo.PrettyString());

                bool programReady = true;
                IList<Package> packages = GetPackagesFromConfig(programInfo, ctx);
                // For a new program every package goes through UpdatePackage, not only those
                // reporting an available update.
                foreach (Package package in packages) programReady &= UpdatePackage(package, programInfo, ctx);

                if (!programReady)
                {
                    // stay idle
                    FactoryBinder.Frontend.OnProgramUpdateStatusChanged(programInfo.Id, ProgramUpdateStatus.Failure);
                }
                else
                {
                    FactoryBinder.Frontend.OnProgramUpdateStatusChanged(programInfo.Id, ProgramUpdateStatus.Idle);

                    // Start the program if set to autostart
                    if (programInfo.Autostart)
                        LauncherBehaviors.StartProgram(programInfo, ctx, packages);
                }

                // Garbage collect packages
                foreach (Package package in packages)
                    package.Dispose();
            }
        }

        /// <summary>
        /// Returns at most one package per component. Unknown types and components whose
        /// construction throws are logged and skipped, so the list can be shorter than Components.
        /// When Components is null, the list is empty.
        /// </summary>
        public static IList<Package> GetPackagesFromConfig(GetClientConfigResult.Program programInfo, State ctx)
        {
            if (programInfo.Components == null)
            {
                Logger.Log(LogLevel.Warning, "ProgramInfo.Components is null for program id {0}", programInfo.Id);
                return new Package[0];
            }

            List<Package> packages = new List<Package>(programInfo.Components.Length);
            foreach (GetClientConfigResult.Program.Component pkg in programInfo.Components)
            {
                Logger.Log(LogLevel.Debug, "Checking application component: {0}", pkg.Name);

                Package package;
                try
                {
                    switch (pkg.Type)
                    {
                        // For this type the resolved ClientStoragePath is only the file store for
                        // the reader. No program path is passed to the package.
                        case GetClientConfigResult.Program.Component.TypeEnum.zalteLor:
                            // In the zalteLor package pkg.ClientStoragePath is actually the path to the zalteLor file storage,
                            // zalteLor binaries will be stored at the application program directory _anyway_.
                            string filesStoragePath = new DynamicPath(pkg.ClientStoragePath).Resolve(ctx.DynamicPathVars);
                            var zaltelorReader = new CustomZaltelorReader(pkg.Name, filesStoragePath, 
                                pkg.Url, Locales.Instance.FileSyncHttpConnection);

                            package = new ZalteLorPackage(pkg.Name, zaltelorReader, pkg.RestartProgramOnUpdate);
                            break;
                        case GetClientConfigResult.Program.Component.TypeEnum.zalteLorBinary:
                            // For this type the resolved path is the program directory itself. The
                            // reader's storage is a subfolder of it, so "/data/app" gives
                            // "/data/app/__zaltelorStorage".
                            string programPath = new DynamicPath(pkg.ClientStoragePath).Resolve(ctx.DynamicPathVars);
                            // Temporary path for zaltelor metadata
                            string zaltelorPath = Path.Combine(programPath, "__zaltelorStorage");

                            var binaryReader = new CustomZaltelorReader(pkg.Name, zaltelorPath,
                                pkg.Url, Locales.Instance.FileSyncHttpConnection);

                            package = new ZalteLorPackage(pkg.Name, binaryReader, pkg.RestartProgramOnUpdate, programPath);
                            break;
                        case GetClientConfigResult.Program.Component.TypeEnum.tgz:
                            string tgzPath = new DynamicPath(pkg.ClientStoragePath).Resolve(ctx.DynamicPathVars);
                            package = new TgzPackage(pkg.Name, pkg.Url, tgzPath);
                            break;
                        default:
                            Logger.Log(LogLevel.Error,
                                "Unknown program component type: {0} for program '{1}', component '{2}'",
                                pkg.Type, programInfo.PrettyString(), pkg.Name);
                            // continue skips packages.Add below, so the unassigned package
                            // variable is never added.
                            continue;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, "Encountered unexpected exception while checking application component '{0}':", pkg.Name);
                    Logger.Log(LogLevel.Error, e);
                    // A component that throws during construction is dropped, and the remaining
                    // components are still processed.
                    continue;
                }

                packages.Add(package);
            }

            return packages;
        }

        /// <summary>
        /// When online, Update is tried up to three times, and the first success returns true.
        /// After three failures, or when offline, the result comes from the local integrity check
        /// alone. An offline client with intact files therefore still counts as ready.
        /// </summary>
        public static bool UpdatePackage(Package package, GetClientConfigResult.Program programInfo, State ctx)
        {
            if (ctx.ActiveServerConfig.Online)
            {
                for (int i = 0; i < 3; ++i)
                {
                    // The status is reset to Updating at the start of each attempt, so retries
                    // show as updating again.
                    FactoryBinder.Frontend.OnProgramUpdateStatusChanged(programInfo.Id, ProgramUpdateStatus.Updating);

                    bool onlyValidate = true;
                    if (package.Update(delegate(string progressInfo, string currentFilename)
                    {
                        // Only progressInfo is forwarded to the frontend, and currentFilename is
                        // ignored.
                        FactoryBinder.Frontend.OnProgramUpdateStatusChanged(programInfo.Id,
                            ProgramUpdateStatus.Updating,
                            progressInfo);
                    }, onlyValidate))
                    {
                        return true;
                    }

                    // Retry:
                    Logger.Log(LogLevel.Warning,
                        "Failed to update package for application {0}: {1}, checking local package integrity",
                        programInfo.PrettyString(), package.Name);
                }
            }
            else
            {
                Logger.Log(LogLevel.Warning, "Client offline, checking local package integrity {0}: {1}",
                    programInfo.PrettyString(), package.Name);
            }

            Package.IntegrityStatus integrityStatus = package.GetIntegrityStatus(true);
            Logger.Log(LogLevel.Info, "Package {0} has status {1}", package.Name, integrityStatus);
            // Any integrity status other than Valid counts as not ready, and the caller then
            // reports Failure.
            return integrityStatus == Package.IntegrityStatus.Valid;
        }

        public static TreeNode<State> InitDynamicPathVars => new ActionNode<State>("InitDynamicPathVars", ctx =>
        {
            // Clearing first drops variables left from an earlier apply. "programs" is then the
            // only variable set, resolved to an absolute path against the current directory.
            ctx.DynamicPathVars.Clear();
            ctx.DynamicPathVars["programs"] = Path.GetFullPath(Locales.Instance.LocalDataStoragePath);
        });

        /// <summary>
        /// The attempt counter is reset for every configure run, so an earlier run's failures do
        /// not carry over.
        /// </summary>
        static TreeNode<State> GetConfig(TreeNode<State> tryDownloadConfig) =>
            new Sequence<State>("GetConfig")
            {
                new ActionNode<State>("NumDownloadConfigAttempts = 0", ctx => ctx.NumDownloadConfigAttempts = 0),
                new Selector<State>("Download Config")
                {
                    new RetryDecorator<State>(MaxDownloadConfigAttempts,
                        new Selector<State>("Dowload cycle")
                        {
                            new Sequence<State>("Download ")
                            {
                                // A download counts as successful even when caching fails. The
                                // inner selector falls back to a warning, which keeps the sequence
                                // going.
                                tryDownloadConfig,
                                // Even if we download the config we need to cache it as it is the fallback    
                                new Selector<State>("")
                                {
                                    new Sequence<State>("Config download logging")
                                    {
                                        CachePendingConfig,
                                        Debug("Successfuly cached config")
                                    },
                                    Warning("Failed to cache config")
                                }
                            },
                            new Sequence<State>("Download failure")
                            {
                                Log(LogLevel.Warning,
                                    ctx => $"Failed to get config from server API: {ctx.LastServerApiMessage}"),
                                Log(LogLevel.Warning, ctx => $"Error data: {ctx.LastServerApiData}"),
                                new ActionNode<State>("Increment NumDownloadConfigAttempts", ctx => ctx.NumDownloadConfigAttempts += 1),
                                new WaitNode<State>(TimeSpan.FromSeconds(2)),
                                new AssertNode<State>("Failure", ctx => false)
                            }
                        }
                    ),
                    // Couldn't download config, either offline or server down. Fallback to cached config (if any)
                    new Sequence<State>("Config request failure")
                    {
                        Warning(
                            "Too many failed attempts while trying to get config from API. Trying to get cached config instead..."),
                        TryGetCachedConfig,
                        Info("Config fallback: Successfuly loaded config from cache")
                    },

                    // No cached config available either, critical failure. Wait some time then start from scratch again
                    new Sequence<State>("No config at all")
                    {
                        Error("Failed to load cached config and could not download config from server"),
                        MainTaskChanged("Configuration failure"),
                        new ActionNode<State>("Restart ConfigDownloadFailureSleepTimer",
                            ctx => ctx.ConfigDownloadFailureSleepTimer.Restart()),
                        new RetryDecorator<State>(SleepTimeAfterGetConfigFailureSeconds,
                            new Sequence<State>("Spinning on counter")
                            {
                                new ActionNode<State>("Update frontend timer", ctx =>
                                {
                                    // Example: 2.4 seconds after the restart this gives 8 - 2.4 =
                                    // 5.6, which the {0:0} format shows as 6. Math.Max keeps the
                                    // value from going negative if the loop overruns.
                                    double sleepTimeSeconds =
                                        SleepTimeAfterGetConfigFailureSeconds -
                                        ctx.ConfigDownloadFailureSleepTimer.Elapsed.TotalSeconds;
                                    sleepTimeSeconds = Math.Max(0, sleepTimeSeconds);
                                    FactoryBinder.Frontend.OnSubTaskChanged(
                                        "Retrying to reach ZenvoNor server in {0:0} seconds...",
                                        sleepTimeSeconds);
                                }),
                                new WaitNode<State>(TimeSpan.FromSeconds(1)),
                                new AssertNode<State>("Failure", ctx => false)
                            }
                        ),
                        new AssertNode<State>("Failure", ctx => false)
                    }
                }
            };
    }
}
