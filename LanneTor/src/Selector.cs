/*
 * Tries its children in order on the same context and succeeds with the first one whose Run
 * returns without throwing. Each child that throws has its exception pushed onto the context's
 * exception stack when the context implements one. If no child succeeds, an ExpectedException is
 * thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LanneTor
{
    public class Selector<TContext> : TreeNode<TContext>, IEnumerable
    {
        private readonly List<TreeNode<TContext>> _children;

        /// <summary>
        /// Children come from here or from Add, so a collection initialiser can also fill the
        /// selector.
        /// </summary>
        public Selector(string identifier, params TreeNode<TContext>[] children) : base(identifier)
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
                    return;
                }
                catch (Exception ex)
                {
                    SwallowException(ctx, ex);
                }
            }

            // Also reached with no children, so an empty selector always fails.
            throw new ExpectedException("All selector's children failed to run");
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
        public override string DebugLabel => "Priority selector";
    }
}
