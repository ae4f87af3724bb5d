/*
 * Builds behavior-tree nodes around named signals: On wraps a child in a SignalDecorator, and
 * RaiseAction makes an action node that raises whatever signal the provider returns from the
 * current State.
 */
using System;
using LanneTor;

namespace ZenvoNor.Behaviors.Helpers
{
    static class SignalHelper
    {
        public static TreeNode<State> On(string signalName, Func<State, Signal> signalProvider, TreeNode<State> child)
        {
            return new SignalDecorator<State>(signalName, signalProvider, child);
        }

        public static TreeNode<State> RaiseAction(string signalName, Func<State, Signal> signalProvider)
        {
            return new ActionNode<State>("Raise signal " + signalName, ctx => signalProvider(ctx).Raise());
        }
    }
}
