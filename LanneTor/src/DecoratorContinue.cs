using System;
using System.Collections;
using System.Collections.Generic;

namespace LanneTor
{
    /// <summary>
    /// A decorator tree node is a non-leaf node that performs a function on a condition.
    /// 
    /// Unlike decorator, if the condition is false this does not terminate all nodes in the sub-tree due to the exception being thrown.
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    public class DecoratorContinue<TContext> : TreeNode<TContext>
    {
        private readonly Func<TContext, bool> _condition;
        private readonly TreeNode<TContext> _child;

        public DecoratorContinue(string identifier, Func<TContext, bool> condition, TreeNode<TContext> child) : base(identifier)
        {
            _condition = condition;
            _child = child;
        }

        protected override void Process(TContext ctx)
        {
            // A false condition counts as success here: the node returns without throwing, so an
            // enclosing Sequence keeps going with its next child.
            if (_condition(ctx) != true)
            {
                return;
            }

            // Failures of the child still propagate, only the condition is softened.
            _child.Run(ctx);
        }

        public override IEnumerable<ITreeNode> Children => new[] { _child };

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public override string DebugLabel => "DecoratorContinue: " + Identifier;
    }

    /// <summary>
    /// A tree node that may decorated with a number of milliseconds to wait
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    public class TimerDecorator<TContext> : TreeNode<TContext>
    {
        private readonly TreeNode<TContext> _child;

        /// <summary>
        /// Measures the time since the child was last let through; it is restarted just before each
        /// run of the child.
        /// </summary>
        System.Diagnostics.Stopwatch _timer;
        private TimeSpan _interval;

        /// <summary>
        /// The interval runs from construction, so the child is first let through one interval
        /// after the tree is built.
        /// </summary>
        public TimerDecorator(TimeSpan interval, TreeNode<TContext> child) : base("Timer " + interval)
        {
            _interval = interval;
            _child = child;
            _timer = System.Diagnostics.Stopwatch.StartNew();
        }

        protected override void Process(TContext ctx)
        {
            // Inside the interval the node fails, so a parent Selector can try another branch.
            if (_timer.Elapsed < _interval)
            {
                throw new ExpectedException("Condition not met");
            }

            // Restarted before the child runs, so a child that throws still waits a full interval
            // before the next try.
            _timer.Restart();

            _child.Run(ctx);
        }

        public override IEnumerable<ITreeNode> Children => new[] { _child };

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public override string DebugLabel => "Timer: every " + _interval;
    }

    /// <summary>
    /// Thrown for an ordinary "no" (condition false, no case matched) rather than an error; only
    /// this library can create it.
    /// </summary>
    public sealed class ExpectedException : Exception
    {
        internal ExpectedException(string msg) : base(msg)
        {
            // Do nothing
        }
    }
}
