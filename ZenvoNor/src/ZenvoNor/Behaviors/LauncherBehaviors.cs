/*
 * Starts a configured program. It tells the frontend that the program is running, checks its
 * licence, resolves its target and working directory through the context's dynamic path variables,
 * and registers the resulting OS process with the context's process manager. The two-argument
 * overload first looks up the program's packages from the config.
 */
using System;
using System.Collections.Generic;
using LanneTor;
using ZenvoNor.ProcessManagement;
using Factory.Base;
using JetBrains.Annotations;
using Utils;
using Utils.Logging;
using static ZenvoNor.ServerApi.ServerApiExt;
using static Factory.FactoryBinder;

namespace ZenvoNor.Behaviors
{
    [JetBrains.Annotations.UsedImplicitly]
    static class LauncherBehaviors
    {
        public static void StartProgram(
            PelraNo.GetClientConfigResult.Program programInfo, [JetBrains.Annotations.NotNull] State ctx)
        {
            StartProgram(programInfo, ctx, ConfigBehaviors.GetPackagesFromConfig(programInfo, ctx));
        }

        public static void StartProgram(
            PelraNo.GetClientConfigResult.Program programInfo,
            [JetBrains.Annotations.NotNull] State ctx,
            IList<Package> packages)
        {
            // Third-party programs get their own running status; the same flag is negated when
            // passed to ProcessManager.Add below.
            var programState = programInfo.IsThirdParty
                ? ProgramRunningStatus.ThirdPartyProgramRunning
                : ProgramRunningStatus.ProgramRunning;
            Factory.FactoryBinder.Frontend.OnProgramRunningStatusChanged(programInfo.Id, programState);
            // A licence check that throws is only logged and not rethrown, so the program is still
            // started.
            try
            {
                LicenceHelper.ValidateProgramLicence(ctx, programInfo);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, "Failed to validate licence for program ID={0}, Name={1}:",
                    programInfo.Id, programInfo.PrettyString());
                Logger.Log(LogLevel.Error, ex);
            }

            // Both paths go through DynamicPath with ctx.DynamicPathVars before the process is
            // built from them.
            string targetPath = new DynamicPath(programInfo.ExecutionTarget)
                .Resolve(ctx.DynamicPathVars);
            string workingDir = new DynamicPath(programInfo.WorkingDirectory)
                .Resolve(ctx.DynamicPathVars);

            Logger.Log(LogLevel.Info, "Starting application {0} (WorkingDir={1}, Target={2})",
                programInfo.PrettyString(), workingDir, targetPath);
            // The Id passed here is the same one sent to the frontend above, and the package list
            // comes from the caller or from the config lookup in the other overload.
            ctx.ProcessManager.Add(programInfo.Id,
                programInfo.Name,
                OS.Process(targetPath, workingDir, programInfo.Arguments),
                programInfo.RestartOnFailure,
                !programInfo.IsThirdParty,
                packages);
        }
    }
}
