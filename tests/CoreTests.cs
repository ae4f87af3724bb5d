using System;
using System.IO;
using System.Threading;
using Xunit;

namespace ZenvoNor.Tests
{
    [Collection("core")]
    public class ClientRunTests
    {
        private readonly CoreFixture _core;

        public ClientRunTests(CoreFixture core)
        {
            _core = core;
        }

        internal static void CopyDirectory(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        [Fact]
        public void ClientAnnouncesConfiguresInstallsAndStartsTheExampleProgram()
        {
            CopyDirectory(Path.Combine(OsModuleTests.RepoRoot, "artifacts", "components", "example"), Path.Combine(_core.Components, "example"));
            File.Copy(Path.Combine(OsModuleTests.RepoRoot, "stubs", "PelraNoServer", "device-config.json"), _core.ConfigFile, true);

            var client = new ZenvoNorClient(null);
            var run = new Thread(client.Run) { IsBackground = true };
            run.Start();
            try
            {
                Assert.True(_core.Saw("announceClient", ZenvoNorClient.HardwareId));
                Assert.True(_core.Saw("getClientConfig"));
                Assert.True(_core.Saw("manifest /components/example"));
                Assert.True(_core.Saw("logMessage", "DalleVio example started"), string.Join("\n", _core.Server.Calls));
                Assert.True(_core.Saw("newStatistics", "example.started", 30));
            }
            finally
            {
                client.Stop();
                Assert.True(run.Join(TimeSpan.FromSeconds(30)));
            }
        }
    }
}
