using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Utils;

namespace LanneTor
{
    /// <summary>
    /// Runs the child on a dedicated worker thread and fails if it takes longer than the timeout;
    /// TContext must be a class so it can be passed through Interlocked.Exchange.
    /// </summary>
    public class TimeoutDecorator<TContext> : TreeNode<TContext>, IDisposable where TContext : class
    {
        private readonly TimeSpan _timeout;
        private readonly TreeNode<TContext> _child;

        private SafeThread _thread;
        private readonly AutoResetEvent _workEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _workCompleteEvent = new AutoResetEvent(false);

        private TContext _context;
        // Only set when an exception occurs during the child of this decorator otherwise remains null
        private Exception _lastException;

        public TimeoutDecorator(string identifier, TimeSpan timeout, TreeNode<TContext> child) : base(identifier)
        {
            _timeout = timeout;
            _child = child;
            // The worker starts at construction and waits on _workEvent until Process hands it a
            // context.
            StartThread();
        }

        private void StartThread()
        {
            _thread = new SafeThread("TimeoutDecorator", MainLoop);
            _thread.Start();
        }

        // ReSharper disable once FunctionNeverReturns
        private void MainLoop()
        {
            while (true)
            {
                // Sleeps until Process posts work; one Set wakes the loop exactly once.
                _workEvent.WaitOne();
                try
                {
                    // Takes the context and clears the field in one step, so one context is run
                    // only once.
                    _child.Run(Interlocked.Exchange(ref _context, default));
                }
                catch (Exception ex) when ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) == 0)
                {
                    // The failure is stored for Process to rethrow on the caller's thread; the
                    // abort of a timed-out run, however a child wraps it, is not the next run's
                    // failure.
                    Interlocked.Exchange(ref _lastException, ex);
                }
                _workCompleteEvent.Set();
            }
        }

        protected override void Process(TContext ctx)
        {
            // A timed-out run aborts the worker, so the next run starts a fresh one.
            if (!_thread.IsAlive)
            {
                StartThread();
            }

            // The context must be stored before the worker is signalled, or it could read a stale
            // or null value.
            Interlocked.Exchange(ref _context, ctx);
            // A timed-out run that completed before its abort landed left the completion set;
            // it is cleared so this run waits for its own child.
            _workCompleteEvent.WaitOne(TimeSpan.Zero);
            _workEvent.Set();

            bool finished = _workCompleteEvent.WaitOne(_timeout);
            if (finished == false)
            {
                // The child is cut off mid-run; the worker is recreated on the next Process.
                _thread.Abort();
                throw new TimeoutException("TimeoutDecorator failed to complete child action in time");
            }

            // If there was an exception rethrow it here
            Exception ex = Interlocked.Exchange(ref _lastException, null);
            if (ex != null)
            {
                // The stored exception is thrown again on the calling thread.
                throw ex;
            }
        }

        public override IEnumerable<ITreeNode> Children => new[] {_child};

        /// <summary>
        ///     Debug label displayed for the graph
        /// </summary>
        /// <returns>string</returns>
        public override string DebugLabel => "Timeout after " + _timeout;

        public void Dispose()
        {
            // The worker loops for ever, so it is stopped before its events go away.
            _thread.Abort();
            _workEvent.Dispose();
            _workCompleteEvent.Dispose();
        }
    }
}
