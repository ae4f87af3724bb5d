/*
 * Chooses a child by value: the provider is called once per run, the cases are checked in
 * insertion order, and only the first matching case's child runs. If no case matches, an
 * ExpectedException is thrown. Cases are given at construction or through either Add overload, so
 * a collection initialiser can list value and child pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LanneTor
{
    public class SwitchArgument<TContext, TValue>
    {
        public SwitchArgument(TValue match, TreeNode<TContext> child)
        {
            Match = match;
            Child = child;
        }

        public readonly TValue Match;
        public readonly TreeNode<TContext> Child;
    }

    public class SwitchDecorator<TContext, TValue> : TreeNode<TContext>, IEnumerable
    {
        private readonly List<SwitchArgument<TContext, TValue>> _cases;
        private readonly Func<TContext, TValue> _valueProvider;

        public SwitchDecorator(string identifier, Func<TContext, TValue> valueProvider, params SwitchArgument<TContext, TValue>[] cases) : base(identifier)
        {
            _valueProvider = valueProvider;
            _cases = new List<SwitchArgument<TContext, TValue>>(cases);
        }

        protected override void Process(TContext ctx)
        {
            TValue value = _valueProvider(ctx);
            foreach (SwitchArgument<TContext, TValue> @case in _cases)
            {
                // A null Match matches only a null value; otherwise Equals on Match decides. With
                // two cases whose Match is 2, a value of 2 runs only the first.
                if (@case.Match != null ? @case.Match.Equals(value) : value == null)
                {
                    @case.Child.Run(ctx);
                    return;
                }
            }

            throw new ExpectedException("No switch case found");
        }

        public IEnumerator GetEnumerator()
        {
            return _cases.GetEnumerator();
        }

        public void Add(SwitchArgument<TContext, TValue> arg)
        {
            _cases.Add(arg);
        }

        public void Add(TValue caseValue, TreeNode<TContext> child)
        {
            Add(new SwitchArgument<TContext, TValue>(caseValue, child));
        }

        /// <summary>
        /// Projected from the case list each time it is read, so a walk also sees cases added after
        /// construction.
        /// </summary>
        public override IEnumerable<ITreeNode> Children => _cases.Select(c => c.Child);

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public override string DebugLabel => "Switch: " + Identifier;
    }
}
