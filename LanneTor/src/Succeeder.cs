using System;
using System.Collections;
using System.Collections.Generic;

namespace LanneTor
{
    /// <summary>
    /// A decorator tree node is a non-leaf node that performs a succeed on its child.
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    public class Succeeder<TContext> : TreeNode<TContext>
    {
        /// <summary>
        /// Always succeeds whatever the child does.
        /// </summary>
        private readonly TreeNode<TContext> _child;

        public Succeeder(TreeNode<TContext> child) : base("Succeeder of " + child.Identifier)
        {
            _child = child;
        }

        protected override void Process(TContext ctx)
        {
            try
            {
                _child.Run(ctx);
            }
            catch (Exception ex)
            {
                // The failure is recorded but never reaches the parent.
                SwallowException(ctx, ex);
            }
        }

        public override IEnumerable<ITreeNode> Children => new[] { _child };

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public override string DebugLabel => "Succeeder";
    }
}
