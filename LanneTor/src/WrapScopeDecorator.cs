using System;
using Utils;

namespace LanneTor
{
    /// <summary>
    /// Contexts that implement this collect the failures that nodes handle themselves, in the order
    /// they happen.
    /// </summary>
    public interface IExceptionStackContext
    {
        void PushException(Exception ex);

        Exception PopException();
    }

    /// <summary>
    /// This decorator allows you to specify a "Wrapper" context that is parented to the Global context. The external context of the child tree as presented to the Run method is therefore different from the outer context passed to the decorator
    /// </summary>
    /// <typeparam name="TGlobalContext"></typeparam>
    /// <typeparam name="TLocalContext"></typeparam>
    public abstract class WrapScopeDecorator<TGlobalContext, TLocalContext> : TreeNode<TGlobalContext> where TLocalContext : class, WrapScopeDecorator<TGlobalContext, TLocalContext>.INestedContext
    {
        /// <summary>
        /// Created on the first run and then reused on every later run of this node.
        /// </summary>
        private TLocalContext _localContext;
        private readonly TreeNode<TLocalContext> _child;

        protected abstract TLocalContext CreateContext();

        protected abstract void UpdateLocalContext(TGlobalContext globalContext, TLocalContext localContext);

        protected WrapScopeDecorator(string identifier, TreeNode<TLocalContext> child) : base(identifier)
        {
            _child = child;
        }

        protected override void Process(TGlobalContext ctx)
        {
            // Built only once and kept for all later runs, so local state carries over between
            // runs.
            _localContext = _localContext ?? CreateContext();
            // The local context is brought up to date from the global one before every child run.
            UpdateLocalContext(ctx, _localContext);
            // Set again on each run, so the child always sees the global context of the current
            // run.
            _localContext.ParentContext = ctx;
            _child.Run(_localContext);
        }

        /// <summary>
        /// Interface used to ensure the local context has a public TContext property
        /// </summary>
        /// <typeparam name="TContext"></typeparam>
        public interface INestedContext
        {
            /// <summary>
            /// Performs parenting of the context
            /// </summary>
            TGlobalContext ParentContext { get; set; }
        }
    }
}
