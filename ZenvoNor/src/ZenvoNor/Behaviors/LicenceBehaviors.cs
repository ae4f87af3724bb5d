/*
 * Re-checks the licence of every program in the active server config, as a behavior-tree node that
 * runs on each tick but does real work at most once per 30 seconds.
 */
using System;
using System.Diagnostics;
using LanneTor;
using JetBrains.Annotations;
using Utils.Logging;
using static ZenvoNor.ServerApi.ServerApiExt;
using static Factory.FactoryBinder;

namespace ZenvoNor.Behaviors
{
    [JetBrains.Annotations.UsedImplicitly]
    static class LicenceBehaviors
    {
        /// <summary>
        /// Shared by every node built from EnsureAllLicencesValid and started at type
        /// initialisation, so the first check happens 30 seconds after that; for example, a tick at
        /// 10 s returns early, and one at 31 s validates and restarts the timer.
        /// </summary>
        private static readonly Stopwatch _timer = Stopwatch.StartNew();
        // Validate licences every 30 seconds
        public static TreeNode<State> EnsureAllLicencesValid => !new Succeeder<State>(
            new ActionNode<State>("ValidateAllLicences", ValidateAllLicences)
        );

        private static void ValidateAllLicences([NotNull] State ctx)
        {
            if (_timer.Elapsed.TotalSeconds < 30) return;
            // Restarted before the server id check, so a missing id also waits a full 30 seconds
            // before the next try.
            _timer.Restart();

            if (string.IsNullOrWhiteSpace(ctx.ServerId))
            {
                Logger.Log(LogLevel.Error, "Cannot validate licences: missing server id");
                return;
            }

            Frontend.OnMainTaskChanged("Validating licences...");

            foreach (var programInfo in ctx.ActiveServerConfig.Programs)
            {
                // Each program is checked on its own; a failing licence is logged and the loop
                // goes on to the next one.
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
            }
        }
    }
}
