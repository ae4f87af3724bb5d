using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Factory.Base
{
    /// <summary>
    /// What the client needs of the operating system: device power, program processes, client
    /// restart and the machine's description for the announce.
    /// </summary>
    public abstract class OperatingSystemFactory
    {
        public abstract void ShutdownDevice();

        public abstract void RebootDevice();

        public abstract IProcess Process(string target, string workingDirectory, string arguments);

        public abstract string GetOSEdition();

        public abstract string GetOSVersion();

        public abstract string GetOSLanguage();

        public abstract string GetOSTimezone();

        public abstract string GetCPUInfo();

        public abstract string GetRAMInfo();

        public abstract string GetGPUInfo();

        public abstract string GetLoggedUser();

        protected abstract void InitInternal();

        /// <summary>
        /// Called with the new client process once it is started.
        /// </summary>
        protected abstract void ClientRestartInternal(Process newProcess);

        public void Init() => InitInternal();

        /// <summary>
        /// Starts the entry exe again with the same arguments; the caller then ends this one. The exe
        /// is started from where it was installed (CodeBase), not from its shadow copy (Location).
        /// </summary>
        public void ClientRestart()
        {
            var exe = new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath;
            var args = Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\"");
            var newProcess = System.Diagnostics.Process.Start(new ProcessStartInfo(exe, string.Join(" ", args)) { UseShellExecute = false });
            ClientRestartInternal(newProcess);
        }

        /// <summary>
        /// Runs a command to its end; a non-zero exit code throws.
        /// </summary>
        protected void ExecuteAndExit(string fileName, string arguments)
        {
            using (var process = System.Diagnostics.Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception($"{fileName} {arguments} exited with code {process.ExitCode}");
            }
        }
    }
}
