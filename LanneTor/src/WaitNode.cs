/*
 * Blocks for a fixed interval and then succeeds; it has no children.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LanneTor
{
    public class WaitNode<TContext> : TreeNode<TContext>
    {
        private readonly TimeSpan _ts;

        public WaitNode(TimeSpan ts) : base("Wait " + ts)
        {
            _ts = ts;
        }

        protected override void Process(TContext ctx)
        {
            // Thread.Sleep holds whichever thread called Run, so the tree's progress pauses for
            // this interval.
            System.Threading.Thread.Sleep(_ts);
        }

        public override IEnumerable<ITreeNode> Children => new ITreeNode[]{ };

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public override string DebugLabel => "Sleep for " + _ts;
    }
}
