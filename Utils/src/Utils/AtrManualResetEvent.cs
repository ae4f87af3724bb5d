using System;
using System.Threading;

namespace Utils
{
    /// <summary>
    /// Manual reset event that can also wait in short slices for as long as a callback says to go on.
    /// </summary>
    public class AtrManualResetEvent : IDisposable
    {
        private readonly ManualResetEvent _event;

        public AtrManualResetEvent(bool initialState)
        {
            _event = new ManualResetEvent(initialState);
        }

        public bool Set() => _event.Set();

        public bool Reset() => _event.Reset();

        public bool WaitOne() => _event.WaitOne();

        public bool WaitOne(TimeSpan timeout) => _event.WaitOne(timeout);

        public bool WaitOne(int millisecondsTimeout) => _event.WaitOne(millisecondsTimeout);

        /// <summary>
        /// Returns true once the event is set; returns false as soon as keepWaiting, given false
        /// (not set yet), answers false.
        /// </summary>
        public bool WaitOne(Func<bool, bool> keepWaiting)
        {
            while (!_event.WaitOne(50))
            {
                if (!keepWaiting(false))
                    return false;
            }
            return true;
        }

        public void Dispose() => _event.Dispose();
    }
}
