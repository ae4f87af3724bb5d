using System;
using System.Collections;
using System.Collections.Generic;

namespace LanneTor
{
    /// <summary>
    /// An action tree node is a leaf node that performs a taks to change the context
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    public class ActionNode<TContext> : TreeNode<TContext>
    {
        /// <summary>
        /// Invoked on every Run of this node; it may be called any number of times over the life of
        /// the tree.
        /// </summary>
        private readonly Action<TContext> _action;

        public ActionNode(string identifier, Action<TContext> action) : base(identifier)
        {
            _action = action;
        }

        protected override void Process(TContext ctx)
        {
            try
            {
                _action(ctx);
            }
            catch (Exception e)
            {
                // Wraps any failure so the caller sees it as a failed node; the original error
                // stays as the inner exception.
                throw new Exception("Action failed", e);
            }
        }

        /// <summary>
        /// A leaf, so the graph walk stops here.
        /// </summary>
        public override IEnumerable<ITreeNode> Children => new ITreeNode[] { };

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public override string DebugLabel => !string.IsNullOrWhiteSpace(Identifier) ? "Action: " + Identifier : "<Unknown action>";
    }
}
