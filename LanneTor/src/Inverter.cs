using System;
using System.Collections;
using System.Collections.Generic;

namespace LanneTor
{
    /// <summary>
    /// A decorator tree node is a non-leaf node that performs a not operation on its child.
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    public class Inverter<TContext> : TreeNode<TContext>
    {
        private readonly TreeNode<TContext> _child;

        public Inverter(TreeNode<TContext> child) : base("Inverter of " + child.Identifier)
        {
            _child = child;
        }

        /// <summary>
        /// Child success becomes failure and child failure becomes success.
        /// </summary>
        protected override void Process(TContext ctx)
        {
            try
            {
                _child.Run(ctx);
            }
            catch (Exception ex)
            {
                // The child's failure is recorded on the context and then treated as this node's
                // success.
                SwallowException(ctx, ex);
                return;
            }

            // A plain Exception, not ExpectedException.
            throw new Exception("Success (inverted)");
        }

        public override IEnumerable<ITreeNode> Children => new[] { _child };

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public override string DebugLabel => $"Invert result:";
    }
}
