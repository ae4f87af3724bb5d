/*
 * Behavior-tree decorator that runs one synchronous ZalteLor update through a client taken from
 * the outer context and hands the outcome to its child in a nested ResultState. UpdateLocalContext
 * performs the update, records in UpdateApplied whether files changed, and turns download or
 * rotation failures into exceptions. A cloud event is opened only when the starting state is
 * outdated or not valid, and the finally block closes it with the outcome.
 */
using System;
using System.Collections.Generic;
using LanneTor;
using Belsavan.ZalteLor;
using ZenvoNor.Logging;
using Utils.Logging;

namespace ZenvoNor.Behaviors.Helpers
{
    internal class ZalteLorDecorator<TContext> : WrapScopeDecorator<TContext, ZalteLorDecorator<TContext>.ResultState>
    {
        private readonly Func<TContext, ZalteLorClient> _readerProvider;
        private readonly Func<TContext, CloudEvent> _beginEvent;
        private readonly TreeNode<ResultState> _child;

        public ZalteLorDecorator(Func<TContext, ZalteLorClient> readerProvider, Func<TContext, CloudEvent> beginEvent,
            TreeNode<ResultState> child) : base("Zaltelor", child)
        {
            _readerProvider = readerProvider;
            _beginEvent = beginEvent;
            _child = child;
        }

        protected override ResultState CreateContext()
        {
            return new ResultState();
        }

        /// <summary>
        /// What the child node sees: UpdateApplied holds this tick's update result, and
        /// ParentContext gives access to the outer context.
        /// </summary>
        public class ResultState : INestedContext
        {
            public bool UpdateApplied = false;

            public TContext ParentContext { get; set; }
        }

        protected override void UpdateLocalContext(TContext ctx, ResultState localContext)
        {
            // Reset first so a true from an earlier tick does not survive into this one, including
            // when the update below throws.
            localContext.UpdateApplied = false;
            var reader = _readerProvider(ctx);

            // First, create an event if the update looks like it should take a while (finished in later tick or corrupt)
            CloudEvent evt = null;
            var initialState = reader.GetState();
            // Example: Sync Outdated, or Integrity anything but Valid, opens an event; an
            // up-to-date, valid reader leaves evt null, and the finally block skips EndEvent.
            if (initialState.Sync == SyncState.Outdated || initialState.Integrity != IntegrityState.Valid)
            {
                evt = _beginEvent(ctx);
            }

            // update has two states: if some work is pending (updater working) and if not (all for single tick)
            bool success = true;
            try
            {
                var updateResult = reader.UpdateSync();

                switch (updateResult)
                {
                    case UpdateStatus.ManifestDownloadFailed:
                    case UpdateStatus.FileDownloadFailed:
                    case UpdateStatus.ManifestFileRotationFailed:
                        throw new Exception("ZalteLor update failed: " + updateResult);
                    case UpdateStatus.AlreadyUpToDate:
                        localContext.UpdateApplied = false;
                        break;
                    case UpdateStatus.UpdateApplied:
                        localContext.UpdateApplied = true;
                        break;
                    default:
                        // An unknown status is handled like a failure: the catch below marks it,
                        // and any open event closes as failed.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception)
            {
                success = false;
                // success is cleared before the rethrow so the finally block reports failure,
                // while the original exception still reaches the caller.
                throw;
            }
            finally
            {
                // Close event, if created only
                if (evt != null)
                {
                    Logger.EndEvent(evt, success);
                }
            }
        }

        public override string DebugLabel => "ZalteLor decorator";
        public override IEnumerable<ITreeNode> Children => new[]{_child};
    }
}
