using System;
using System.Threading;
using Utils.Logging;

namespace Utils
{
    /// <summary>
    /// Background thread whose unhandled exceptions are logged instead of ending the process.
    /// </summary>
    public class SafeThread
    {
        private readonly Thread _thread;

        public SafeThread(string name, Action action)
        {
            _thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (ThreadAbortException)
                {
                    Thread.ResetAbort();
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Error, "Thread '{0}' ended on an exception:", name);
                    Logger.Log(LogLevel.Error, ex);
                }
            }) { Name = name, IsBackground = true };
            // The frontends create their windows on one: WPF windows and ActiveX controls need STA.
            _thread.SetApartmentState(ApartmentState.STA);
        }

        public bool IsAlive => _thread.IsAlive;

        public void Start() => _thread.Start();

        public void Abort() => _thread.Abort();

        public bool Join(TimeSpan timeout) => _thread.Join(timeout);

        public void Join() => _thread.Join();
    }
}
