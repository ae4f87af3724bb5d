/*
 * Signal is a thread-safe flag that is consumed when read, and SignalDecorator runs its child only
 * when the context's signal is raised, resetting it.
 */
using System;
using System.Threading;

namespace LanneTor
{
    public sealed class Signal
    {
        long _flag;

        public Signal(bool raised)
        {
            _flag = raised ? 1 : 0;
        }

        public bool TestAndReset()
        {
            // Atomically swaps 1 for 0, so after one Raise only one caller sees true.
            return Interlocked.CompareExchange(ref _flag, 0, 1) == 1;
        }

        public void Raise()
        {
            Interlocked.Exchange(ref _flag, 1);
        }
    }

    public class SignalDecorator<TContext> : Decorator<TContext>
    {
        public SignalDecorator(string signalName, Func<TContext, Signal> provider, TreeNode<TContext> child)
            : base("Test and reset signal " + signalName, ctx => provider(ctx).TestAndReset(), child)
        {
            // Do nothing
        }
    }
}
