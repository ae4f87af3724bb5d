/*
 * Runs its children in order on the same context and succeeds only if every one completes. The
 * first child that throws stops the loop, so the children after it are skipped, and its exception
 * is rethrown wrapped. An empty sequence succeeds without doing anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LanneTor
{
    public class Sequence<TContext> : TreeNode<TContext>, IEnumerable
    {
        private readonly List<TreeNode<TContext>> _children;

        /// <summary>
        /// The identifier is stored with a "Sequence : " prefix, while DebugLabel shows only
        /// "Sequence".
        /// </summary>
        public Sequence(string identifier, params TreeNode<TContext>[] children) : base("Sequence : " + identifier)
        {
            _children = new List<TreeNode<TContext>>(children);
        }

        protected override void Process(TContext ctx)
        {
            foreach (TreeNode<TContext> treeNode in _children)
            {
                try
                {
                    treeNode.Run(ctx);
                }
                catch (Exception e)
                {
                    throw new Exception("One sequence child node's execution failed", e);
                }
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _children.GetEnumerator();
        }

        public void Add(TreeNode<TContext> treeNode)
        {
            _children.Add(treeNode);
        }

        public override IEnumerable<ITreeNode> Children => _children;

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public override string DebugLabel => "Sequence";
    }
}
