/*
 * Holds the start settings and handle of a child process, giving derived classes a shared
 * constructor, kill, status and description logic. IsRunning stays false until derived code
 * assigns Process and sets StartedSuccessfully.
 */
namespace ProcessUtils
{
    using System.Diagnostics;
    using System.IO;
    using Factory.Base;

    public abstract class PlatformProcessBase : IProcess
    {
        protected Process Process;
        protected readonly ProcessStartInfo StartInfo;
        protected bool StartedSuccessfully;
        public abstract void Start();

        protected PlatformProcessBase(string targetFullPath, string workingDirectory, string arguments)
        {
            // A relative working directory is resolved against the current directory when the
            // object is constructed, so later changes to the current directory don't move it.
            this.StartInfo = new ProcessStartInfo
            {
                FileName = targetFullPath,
                WorkingDirectory = Path.GetFullPath(workingDirectory),
                Arguments = arguments,
                ErrorDialog = false,
                UseShellExecute = false
            };
        }

        public void Kill()
        {
            // Returning early when nothing was started or it already exited makes Kill safe to
            // call repeatedly.
            if (this.Process == null || this.Process.HasExited)
            {
                return;
            }

            // Failures are swallowed only if the process has exited by then; any other failure
            // propagates.
            try
            {
                this.Process.Kill();
            }
            catch (System.Exception) when (this.Process.HasExited)
            {
                // It exited between the check above and the kill.
            }
        }

        public bool IsRunning => this.Process != null && this.StartedSuccessfully && !this.Process.HasExited;

        public string WorkingDirectory => this.StartInfo?.WorkingDirectory;

        /// <summary>
        /// Only the target's file name is shown, so a full path like C:\tools\app.exe appears as
        /// Target=app.exe.
        /// </summary>
        public override string ToString() =>
            string.Format(
                "Target={0}, WDirectory={1}, Args={2}",
                Path.GetFileName(this.StartInfo.FileName),
                this.StartInfo.WorkingDirectory,
                this.StartInfo.Arguments
            );
    }
}
