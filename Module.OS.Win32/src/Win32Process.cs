/*
 * Starts an external program for the platform-neutral process wrapper while Windows error dialogs
 * are suppressed. Start builds a new System.Diagnostics.Process from the inherited StartInfo,
 * records whether it started, and wraps any failure with the file name and working directory. The
 * nested ChangeErrorMode struct sets the process-wide error mode when constructed and restores the
 * previous mode on Dispose, so it belongs in a using block.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ProcessUtils;

namespace Module.OS.Win32
{
    internal class Win32Process : PlatformProcessBase
    {
        /// <summary>
        /// SetErrorMode changes the mode for the whole process. This lock keeps concurrent starts
        /// from interleaving their set and restore calls and leaving the wrong mode in place.
        /// </summary>
        private static readonly object ErrorModeLock = new object();

        public Win32Process(string target, string workingDirectory, string arguments) : base(target, workingDirectory, arguments) { }

        public override void Start()
        {
            // This check sits outside the try, so its exception reaches the caller unwrapped and
            // StartedSuccessfully is left unchanged.
            if (IsRunning) throw new Exception("Process already running");

            try
            {
                // The wrapper of an earlier run is released before it is replaced.
                Process?.Dispose();
                Process = new Process { StartInfo = StartInfo };

                // suppress system error dialogs while the process is being started
                lock (ErrorModeLock)
                {
                    using (new ChangeErrorMode(ChangeErrorMode.ErrorModes.FailCriticalErrors | ChangeErrorMode.ErrorModes.NoGpFaultErrorBox))
                    { StartedSuccessfully = Process.Start(); }
                }
            }
            catch (Exception ex)
            {
                StartedSuccessfully = false;
                throw new Exception("Failed to start process (" + StartInfo.FileName + " in " + StartInfo.WorkingDirectory + "). See inner exception for details", ex);

            }
        }

        public struct ChangeErrorMode : IDisposable
        {
            private readonly int _oldMode;

            [DllImport("kernel32.dll")]
            private static extern int SetErrorMode(int newMode);

            /// <summary>
            /// SetErrorMode returns the mode that was active before, and Dispose writes that value
            /// back.
            /// </summary>
            public ChangeErrorMode(ErrorModes mode) { _oldMode = SetErrorMode((int)mode); }
            void IDisposable.Dispose() { SetErrorMode(_oldMode); }

            [Flags]
            public enum ErrorModes
            {
                Default               = 0,
                FailCriticalErrors    = 0x0001,
                NoGpFaultErrorBox     = 0x0002,
                NoAlignmentFaultExcept = 0x0004,
                NoOpenFileErrorBox     = 0x8000
            }
        }
    }
}
