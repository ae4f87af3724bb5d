using System;
using System.Collections;
using System.Collections.Generic;

namespace LanneTor
{
    /// <summary>
    /// An assert tree node is a leaf node that tests a condition, throwing an exception if false.
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    public class AssertNode<TContext> : TreeNode<TContext>
    {
        /// <summary>
        /// Returns true when the condition holds; false makes Process throw.
        /// </summary>
        private readonly Func<TContext, bool> _assertion;

        /// <summary>
        /// Constructor for Assert Node
        /// </summary>
        /// <param name="identifier">The identifier for this action.  Should be unique within the Behaviour Tree, but implementation does not require it</param>
        /// <param name="assertion">The method that performs the assertion on the context.  Will throw an exception if it fails.</param>
        public AssertNode(string identifier, Func<TContext, bool> assertion) : base(identifier)
        {
            _assertion = assertion;
        }

        protected override void Process(TContext ctx)
        {
            // Perform the assertion on the context; and throw an exception if it fails
            if (!_assertion(ctx))
            {
                // ExpectedException marks a normal failed check rather than a broken action, so
                // parents such as Selector treat it like any other failure and move on.
                throw new ExpectedException("Assertion failed");
            }
        }

        /// <summary>
        /// A leaf; no children are visited by Walk.
        /// </summary>
        public override IEnumerable<ITreeNode> Children => new ITreeNode[] { };

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public override string DebugLabel => $"Assert: {Identifier}";
    }
}
