namespace LanneTor
{
    public interface ITreeNode
    {
        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        string DebugLabel { get; }

        System.Collections.Generic.IEnumerable<ITreeNode> Children { get; }
        
        /// <summary>
        /// Depth starts at 0 for the node where the walk begins.
        /// </summary>
        void Walk(WalkDelegate action, int depth = 0);
    }
}
