/*
 * Builds the client self-update tree. It creates a ZalteLor reader for the client repository once,
 * runs an update through ZalteLorDecorator, copies the updated assets over the installation two
 * directories above the current directory, and raises the ClientRestartRequired signal when an
 * update was applied. State carries the reader and the ClientUpdateApplied flag between these
 * steps, so the steps in Create must keep their order.
 */
using System;
using System.IO;
using System.Reflection;
using LanneTor;
using ZenvoNor.Behaviors.Helpers;
using ZenvoNor.HttpServices;
using ZenvoNor.Logging;
using Utils;
using Utils.Logging;
using static Belsavan.ZalteLor.ZalteLorClient;
using static ZenvoNor.Behaviors.Helpers.TreeLog;
using static ZenvoNor.Behaviors.Helpers.SignalHelper;

namespace ZenvoNor.Behaviors
{
    static class UpdateClientBehaviors
    {
        /// <summary>
        /// Relative to Environment.CurrentDirectory; asset names are joined onto this path.
        /// </summary>
        private const string InstallDirSuffix = "../..";

        private static TreeNode<State> InitClientUpdateReader(string mainDirPath, string getFileUri)
        {
            // The first child builds the reader only when none exists yet, so later runs reuse the
            // same reader; the error log is the fallback when that branch does not succeed.
            var seq = new Selector<State>("Init Client Updater");

            seq.Add(new DecoratorContinue<State>("ClientUpdateReader is null",
                ctx => ctx.ClientUpdateReader == null,
                new ActionNode<State>("Init ClientUpdateReader",
                    ctx =>
                    {
                        ctx.ClientUpdateReader = new CustomZaltelorReader(
                            "Client Update",
                            mainDirPath,
                            getFileUri,
                            Locales.Instance.FileSyncHttpConnection);
                    })));

            seq.Add(Error("Failed to init zaltelor"));

            return seq;
        }

        private static TreeNode<State> ZalteLorClientUpdate
        {
            get
            {
                var updateContentSeq = new Sequence<State>("ZaltelorClientUpdate");

                // Cleared at the start of each run so a true left from an earlier run cannot
                // trigger another restart request.
                updateContentSeq.Add(
                    new ActionNode<State>("ClientUpdateApplied = false", ctx => { ctx.ClientUpdateApplied = false; }));

                // The decorator takes the reader from State and begins a ClientUpdating event only
                // for updates that start outdated or not valid; the child action receives the
                // decorator's ResultState, not State.
                updateContentSeq.Add(new ZalteLorDecorator<State>(
                    ctx => ctx.ClientUpdateReader,
                    ctx => Logger.BeginEvent(Logging.CloudEventType.ClientUpdating), new ActionNode<ZalteLorDecorator<State>.ResultState>(
                        "ZalteLorClientUpdate",
                        ctx =>
                        {
                            // Files are copied only when this tick's update changed something;
                            // otherwise the flag is just passed on to State below.
                            if (ctx.UpdateApplied)
                            {
                                var installDirPath = Path.Combine(
                                    Environment.CurrentDirectory,
                                    InstallDirSuffix);
                                // The running executable's path, taken from the entry assembly's
                                // CodeBase URI; it is compared below to find the asset that would
                                // overwrite it.
                                var exeLocation = new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath;
                                var assetNames = ctx.ParentContext.ClientUpdateReader.GetAssetNames();
                                foreach (var assetName in assetNames)
                                {
                                    // All asset names are built on from the root of the repository.
                                    // Since the installation directory is ../.. those names hence start with ../
                                    // Those must be removed before trying to move those files to the install directory
                                    var normalizedName =
                                        assetName.StartsWith("../") ? assetName.Substring(3) : assetName;
                                    // Example: asset "../bin/Client.exe" is trimmed to
                                    // "bin/Client.exe" and resolved under CurrentDirectory/../..
                                    // to an absolute path; names without "../" are used as they
                                    // are.
                                    var destFilePath = Path.GetFullPath(Path.Combine(installDirPath, normalizedName));
                                    // A case-insensitive match on full paths picks out the asset
                                    // that replaces the running executable.
                                    if (destFilePath.Equals(
                                            Path.GetFullPath(exeLocation),
                                            StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // Workaround: Windows Locks .exe's if they are being run.
                                        // File.Copy will throw an access denied error
                                        // To overcome this, we first move the entry point
                                        // Then we will copy the new entry point (same name) over
                                        // Last, a cleanup step before startup will remove the
                                        // old entry point and allow our copy to succeed.
                                        const string backupName = "entryPoint.bak";
                                        // backupName is relative, so the backup goes into the
                                        // current directory; any older backup is deleted first
                                        // because File.Move fails when the destination exists.
                                        if (File.Exists(backupName))
                                        {
                                            File.Delete(backupName);
                                        }
                                        File.Move(
                                            Path.GetFullPath(exeLocation),
                                            backupName);
                                    }

                                    try
                                    {
                                        // Parent folders of new assets are created when needed so
                                        // File.Copy does not fail on a missing directory.
                                        var destDir = new FileInfo(destFilePath).Directory;
                                        if (destDir != null && !destDir.Exists)
                                        {
                                            destDir.Create();
                                        }

                                        // Copies the reader's local file for the original,
                                        // untrimmed asset name onto the destination, overwriting
                                        // any existing file.
                                        File.Copy(
                                            ctx.ParentContext.ClientUpdateReader.GetFilePathUnsafe(assetName),
                                            destFilePath,
                                            true);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Log(LogLevel.Error, "**************************************************");
                                        Logger.Log(LogLevel.Error,
                                            "Critical error while installing new client update!");
                                        Logger.Log(LogLevel.Error,
                                            "The client from this machine is very likely dead and will require a manual reinstallation");
                                        Logger.Log(LogLevel.Error, "The error encountered was:");
                                        Logger.Log(LogLevel.Error, e);
                                        Logger.Log(LogLevel.Error, "**************************************************");
                                        // Rethrown, so the remaining assets are not copied and
                                        // ClientUpdateApplied below is not set on this run.
                                        throw;
                                    }
                                }
                            }

                            // Reached only when every copy succeeded or nothing needed copying;
                            // Create reads this flag to decide on the restart request.
                            ctx.ParentContext.ClientUpdateApplied = ctx.UpdateApplied;
                        })));
                
                return updateContentSeq;
            }
        }

        public static TreeNode<State> Create()
        {
            var clientUpdateSeq = new Sequence<State>("Client update");
            // The reader keeps its local data in a "data" subfolder of ClientZalteLorDir and
            // fetches from the locale's ZalteLor client URL.
            clientUpdateSeq.Add(InitClientUpdateReader(Path.Combine(ZenvoNorClient.Instance.Config.ClientZalteLorDir, "data"), Locales.Instance.GetZalteLorClientUrl()));
            clientUpdateSeq.Add(ZalteLorClientUpdate);

            // The restart request runs only when the update step set ClientUpdateApplied in State.
            clientUpdateSeq.Add(
                new DecoratorContinue<State>(
                    "ClientUpdateApplied",
                    ctx => ctx.ClientUpdateApplied,
                    new Sequence<State>("")
                    {
                        Info("Client update applied - asking for client restart..."),
                        RaiseAction("ClientRestartRequired", ctx => ctx.ClientRestartRequired)
                    }));
            return clientUpdateSeq;
        }
    }
}
