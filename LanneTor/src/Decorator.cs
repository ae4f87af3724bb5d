using System;
using System.Collections;
using System.Collections.Generic;

namespace LanneTor
{
    /// <summary>
    /// A decorator tree node is a non-leaf node that performs a function on a condition.
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    public class Decorator<TContext> : TreeNode<TContext>
    {
        private readonly Func<TContext, bool> _condition;
        private readonly TreeNode<TContext> _child;

        public Decorator(string identifier, Func<TContext, bool> condition, TreeNode<TContext> child) : base(identifier)
        {
            _condition = condition;
            _child = child;
        }

        protected override void Process(TContext ctx)
        {
            // A false condition fails this node and the child is never run; the exception travels
            // up to the nearest Selector, RetryDecorator, Succeeder or Inverter.
            if (_condition(ctx) != true)
            {
                throw new ExpectedException("Condition not met");
            }

            // The child's own exceptions pass through unchanged.
            _child.Run(ctx);
        }

        /// <summary>
        /// Exactly one child, so the walk always descends into it.
        /// </summary>
        public override IEnumerable<ITreeNode> Children => new[] { _child };

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public override string DebugLabel => "Decorator: " + Identifier;
    }
}
