using System;
using System.IO;
using System.Threading;
using DalleVio;
using LogLevel = Utils.Logging.LogLevel;

namespace DalleVioExample
{
    /// <summary>
    /// A program run by the ZenvoNor client: it connects through DalleVio (port from the
    /// .zenvonor_port file the client writes in its working directory), handshakes, asks for its
    /// configuration, an asset and its storage directory, logs, sends statistics and watchdog beats,
    /// accepts an offered update, and says it is closing when it quits.
    /// Usage: DalleVioExample.exe [seconds to run, default: until it is stopped] [package name]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int seconds = args.Length > 0 ? int.Parse(args[0]) : -1;
            string package = args.Length > 1 ? args[1] : "example";
            var api = ApiClient.Instance;
            Console.WriteLine("Connected to the ZenvoNor client");

            api.UpdateAvailable += message =>
            {
                Console.WriteLine("Update available (restart required: {0}): accepting", message.RestartRequired);
                api.AcceptUpdate();
            };
            api.UpdateStarted += message => Console.WriteLine("Update started");
            api.UpdateComplete += message => Console.WriteLine("Update complete");

            api.GetProgramConfiguration(config => Report(api, $"Program configuration: id {config.ProgramId}, name {config.ProgramName}"));
            api.GetAsset(package, "DalleVioExample.exe", (result, success, stream) =>
            {
                Report(api, $"Asset DalleVioExample.exe: {result} ({(success ? stream.Length : 0)} bytes)");
                stream?.Dispose();
            });
            api.GetPackageStorageDirectory(package, (result, success, directory) => Report(api, $"Storage directory: {result} {directory}"));
            Report(api, "DalleVio example started in " + Directory.GetCurrentDirectory());
            api.SendStatistics("example.started", "1", DateTime.Now);

            var started = DateTime.Now;
            while (seconds < 0 || (DateTime.Now - started).TotalSeconds < seconds)
            {
                api.SendMessage(new WatchdogMessage());
                Thread.Sleep(1000);
            }

            Console.WriteLine("Closing");
            api.NotifyClosing();
            Thread.Sleep(500);
            return 0;
        }

        /// <summary>
        /// Prints a line and sends it to the client's log.
        /// </summary>
        private static void Report(ApiClient api, string line)
        {
            Console.WriteLine(line);
            api.SendMessage(new LogMessage { Level = LogLevel.Info, Content = line, EmissionTicks = DateTime.Now.Ticks });
        }
    }
}
