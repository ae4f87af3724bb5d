/*
 * Runs one child until a run completes without throwing, trying at most maxAttempts times; a
 * negative count means no limit. Each failure before the last is passed to SwallowException, and
 * the final failure is rethrown wrapped.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LanneTor
{
    public class RetryDecorator<TContext> : TreeNode<TContext>
    {
        private readonly int _maxAttempts;
        private readonly TreeNode<TContext> _child;

        public RetryDecorator(int maxAttempts, TreeNode<TContext> child) : base("Retry " + maxAttempts + " times " + child.Identifier)
        {
            _maxAttempts = maxAttempts;
            _child = child;
        }

        protected override void Process(TContext ctx)
        {
            // A negative maxAttempts keeps the condition true, so the loop only ends on success.
            // Zero skips the body, and the node returns as a success without running the child.
            for (int i = 0; i < _maxAttempts || _maxAttempts < 0; i++)
            {
                try
                {
                    _child.Run(ctx);
                    break;
                }
                catch (Exception e)
                {
                    // Do not throw if this is the last exception
                    if (i == _maxAttempts - 1 && _maxAttempts >= 0)
                    {
                        // With maxAttempts 3, the failures at i 0 and 1 are swallowed, and the one
                        // at i 2 ends up here as the inner exception.
                        throw new Exception("All attempts failed", e);
                    }
                    SwallowException(ctx, e);
                }
            }
        }

        public override IEnumerable<ITreeNode> Children => new[] { _child };

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public override string DebugLabel => $"Retry until success at most {_maxAttempts} times";
    }
}
