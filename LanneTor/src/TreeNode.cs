using System;
using System.Threading;

namespace LanneTor
{
    /// <summary>
    /// Called once per node during Walk, with the depth below the start node and that node's
    /// counters.
    /// </summary>
    public delegate void WalkDelegate(object currentNode, int depth, string debugLabel, long numRuns, bool isRunning);

    /// <summary>
    /// This is a public interface to a tree node so that node implementations can be easily reused
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    public abstract class TreeNode<TContext> : ITreeNode
    {
        public readonly string Identifier;

        #region Implementation

        /// <summary>
        ///     Derived classes process logic here
        /// </summary>
        protected abstract void Process(TContext ctx);

        #endregion

        protected TreeNode(string identifier)
        {
            Identifier = identifier;
        }

        /// <summary>
        /// Records a failure that the calling node handles itself; contexts that do not implement
        /// IExceptionStackContext lose it.
        /// </summary>
        protected void SwallowException(TContext ctx, Exception ex)
        {
            IExceptionStackContext exCtx = ctx as IExceptionStackContext;
            if (exCtx != null)
            {
                exCtx.PushException(ex);
            }
        }

        /// <summary>
        /// Counts finished runs, including failed ones; read and written only through Interlocked.
        /// </summary>
        private long _numRuns;
        private long _isRunning;

        /// <summary>
        /// This is the public interface by which the tree progresses
        /// </summary>
        /// <param name="ctx"></param>
        public void Run(TContext ctx)
        {
            // Set for the length of Process so a Walk from another thread can show the node as
            // active.
            Interlocked.Exchange(ref _isRunning, 1);
            try
            {
                Process(ctx);
            }
            finally
            {
                // Cleared and counted in finally, so a throwing Process still counts as a run and
                // is never left marked running.
                Interlocked.Exchange(ref _isRunning, 0);
                Interlocked.Increment(ref _numRuns);
            }
        }

        #region DebugInterface

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public abstract string DebugLabel { get; }

        #endregion DebugInterface

        #region Node interface

        /// <summary>
        /// Returns a list of child nodes
        /// </summary>
        public abstract System.Collections.Generic.IEnumerable<ITreeNode> Children { get; }

        #endregion Node interface

        #region Macros

        /// <summary>
        /// Allows !node as shorthand for an Inverter around the node.
        /// </summary>
        public static TreeNode<TContext> operator !(TreeNode<TContext> node)
        {
            return new Inverter<TContext>(node);
        }

        #endregion Macros

        public void Walk(WalkDelegate action, int depth = 0)
        {
            // The parent is reported before its children, giving a depth-first pre-order listing.
            action(this, depth, DebugLabel, Interlocked.Read(ref _numRuns), Interlocked.Read(ref _isRunning) == 1);

            foreach (ITreeNode treeNode in Children)
            {
                treeNode.Walk(action, depth + 1);
            }
        }
    }
}
