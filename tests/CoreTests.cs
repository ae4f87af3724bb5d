using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Factory;
using Factory.Base;
using PelraNo;
using Utils;
using Utils.Logging;
using Utils.Statistics;
using Xunit;
using ZenvoNor.Behaviors;
using ZenvoNor.Logging;
using ZenvoNor.ProcessManagement;

namespace ZenvoNor.Tests
{
    [Collection("core")]
    public class CoreTests
    {
        private readonly CoreFixture _core;

        public CoreTests(CoreFixture core)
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

        private const string ThreeComponentsConfig = @"{""logLevel"":""Info"",""showShutdownButton"":true,""programs"":[{
            ""id"":1,""autostart"":true,""restartOnFailure"":true,""name"":""example"",""version"":""1"",
            ""executionTarget"":""DalleVioExample.exe"",""workingDirectory"":""%programs%/example"",""arguments"":"""",
            ""licenceInfo"":{""licencePoolId"":7,""licenceStatus"":""NoLicencePool""},""components"":[
              {""id"":11,""installOrder"":1,""name"":""example"",""url"":""{server}/components/example"",""type"":""zalteLorBinary"",""clientStoragePath"":""%programs%/example""},
              {""id"":12,""installOrder"":2,""name"":""data"",""url"":""{server}/components/data"",""type"":""zalteLor"",""clientStoragePath"":""%programs%/data-store""},
              {""id"":13,""installOrder"":3,""name"":""pack"",""url"":""{server}/components/pack.tgz"",""type"":""tgz"",""clientStoragePath"":""%programs%/pack""}]}]}";

        [Fact]
        public void ClientAnnouncesConfiguresInstallsStartsAndAnswersTheExampleProgram()
        {
            UtilsTests.WaitUntilLogsPass();
            CopyDirectory(Path.Combine(OsModuleTests.RepoRoot, "artifacts", "components", "example"), Path.Combine(_core.Components, "example"));
            Directory.CreateDirectory(Path.Combine(_core.Components, "data"));
            File.WriteAllText(Path.Combine(_core.Components, "data", "a.txt"), "data file");
            var packDir = Path.Combine(_core.Folder, "pack");
            Directory.CreateDirectory(Path.Combine(packDir, "docs"));
            File.WriteAllText(Path.Combine(packDir, "docs", "readme.txt"), "from the archive");
            Process.Start("tar", $"czf \"{Path.Combine(_core.Components, "pack.tgz")}\" -C \"{packDir}\" docs").WaitForExit();
            File.WriteAllText(_core.ConfigFile, ThreeComponentsConfig);
            var programs = Path.GetFullPath(Locales.Instance.LocalDataStoragePath);
            if (Directory.Exists(programs)) Directory.Delete(programs, true);

            var client = new ZenvoNorClient(null);
            var run = new Thread(client.Run) { IsBackground = true };
            run.Start();
            try
            {
                Assert.True(_core.Saw("announceClient", ZenvoNorClient.HardwareId));
                Assert.True(_core.Saw("getClientConfig"));
                Assert.True(_core.Saw("logMessage", "DalleVio example started"));
                Assert.Equal("from the archive", File.ReadAllText(Path.Combine(programs, "pack", "docs", "readme.txt")));
                Assert.True(File.Exists(Path.Combine(programs, "data-store", "manifest.dat")));
                Assert.True(File.Exists(Path.Combine(programs, "example", "DalleVioExample.exe")));
                Assert.True(_core.Saw("logMessage", "Asset DalleVioExample.exe: Found"));
                Assert.True(_core.Saw("logMessage", "Storage directory: Ok " + Path.Combine(programs, "example")));
                Assert.True(_core.Saw("logMessage", "Program configuration: id 1, name example"));
                Assert.True(_core.Saw("beginEvent", "programRunning"));
                Assert.True(_core.Saw("newStatistics", "example.started", 30));
            }
            finally
            {
                client.Stop();
                Assert.True(run.Join(TimeSpan.FromSeconds(30)));
            }
            // The stop ends the program it stopped, and the client's own running event, as successes.
            Assert.EndsWith("\"result\":true}", EndOf("programRunning"));
            Assert.EndsWith("\"result\":true}", EndOf("clientRunning"));
        }

        /// <summary>
        /// What the server got as the end of the last event begun with this type.
        /// </summary>
        private string EndOf(string type)
        {
            Assert.True(_core.Saw("beginEvent", type));
            string id;
            lock (_core.Server.Calls)
                id = _core.Server.Calls.Last(c => c.StartsWith("beginEvent") && c.Contains(type)).Split(' ').Last();
            Assert.True(_core.Saw("endEvent", $"\"deviceEventId\":{id},"));
            lock (_core.Server.Calls)
                return _core.Server.Calls.Last(c => c.StartsWith("endEvent") && c.Contains($"\"deviceEventId\":{id},"));
        }

        /// <summary>
        /// A UI thread's context while its thread waits in the handler: what is posted to it never runs.
        /// </summary>
        private class BlockedUiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) {}
        }

        [Fact]
        public void ProgramStartAskedByTheFrontendIsMadeOnTheClientThread()
        {
            UtilsTests.WaitUntilLogsPass();
            var dir = Path.Combine(_core.Folder, "on-request");
            OsModuleTests.MakeScript(dir, "wait.sh", "sleep 30");
            File.WriteAllText(_core.ConfigFile, @"{""logLevel"":""Info"",""programs"":[{""id"":5,""autostart"":false,""name"":""on request"",
                ""executionTarget"":""wait.sh"",""workingDirectory"":""" + dir + @""",""arguments"":"""",
                ""licenceInfo"":{""licencePoolId"":8,""licenceStatus"":""Ok""},""components"":[]}]}");
            var client = new ZenvoNorClient(null);
            var run = new Thread(client.Run) { IsBackground = true };
            run.Start();
            try
            {
                Assert.True(_core.Saw("logMessage", "Checking existing application: on request"));
                var requestStart = typeof(FrontendFactory).GetMethod("RequestProgramStart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Asked from a UI thread, the licence download would wait for that thread for ever.
                Assert.True(Task.Run(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
                    requestStart.Invoke(FactoryBinder.Frontend, new object[] { 5 });
                }).Wait(TimeSpan.FromSeconds(10)));
                Assert.True(_core.Saw("beginEvent", "\"programId\":5,\"type\":\"programRunning\""));
            }
            finally
            {
                client.Stop();
                Assert.True(run.Join(TimeSpan.FromSeconds(30)));
            }
        }

        [Fact]
        public void AnnounceSetsTheServerIdAndAFailedAnnounceClearsIt()
        {
            var (root, state) = _core.NewTree();
            Assert.True(CoreFixture.RunUntil(root, state, () => state.ServerId != null));
            Assert.Equal(_core.Server.ServerUuid, state.ServerId);
            Assert.True(_core.Saw("announceClient", ZenvoNorClient.HardwareId));

            _core.Offline(() =>
            {
                state.AnnounceToServer.Raise();
                Assert.True(CoreFixture.RunUntil(root, state, () => state.ServerId == null));
            });
            state.ServerApiManager.Stop();
        }

        [Fact]
        public void ConfigurationIsCachedAndTheCacheIsUsedOffline()
        {
            File.WriteAllText(_core.ConfigFile, @"{""logLevel"":""Warning"",""shutdownDeviceGroupHash"":""cached-group"",""programs"":[]}");
            File.Delete("config.cache.bin");
            var (root, state) = _core.NewTree();
            Assert.True(CoreFixture.RunUntil(root, state, () => state.ClientConfigured));
            Assert.True(state.ActiveServerConfig.Online);
            Assert.True(File.Exists("config.cache.bin"));
            state.ServerApiManager.Stop();

            _core.Offline(() =>
            {
                var (offlineRoot, offline) = _core.NewTree();
                Assert.True(CoreFixture.RunUntil(offlineRoot, offline, () => offline.ClientConfigured, 60));
                Assert.False(offline.ActiveServerConfig.Online);
                Assert.Equal("cached-group", offline.ActiveServerConfig.ShutdownDeviceGroupHash);
                Assert.Equal(LogLevel.Warning, offline.ActiveServerConfig.LogLevel);
                offline.ServerApiManager.Stop();
            });
        }

        [Fact]
        public void LicenceIsCheckedWithTheServerWhichRefusesAndARevokedLicenceIsDeleted()
        {
            _core.NewTree();
            var program = new GetClientConfigResult.Program
            {
                Id = 3, Name = "licensed",
                LicenceInfo = new LicenceInfo { LicencePoolId = 99017, LicenceStatus = LicenceStatusEnum.Ok }
            };
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belsavan", "licences", "99017.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "not a valid licence");
            var state = new State { ServerId = _core.Server.ServerUuid };

            LicenceHelper.ValidateProgramLicence(state, program);
            Assert.True(_core.Saw("getLicence", "\"licencePoolId\":99017"));
            Assert.Equal("not a valid licence", File.ReadAllText(file));

            program.LicenceInfo.LicenceStatus = LicenceStatusEnum.LicenceRevoked;
            LicenceHelper.ValidateProgramLicence(state, program);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ServerApiManagerDeliversLogsEventsAndStatisticsAndActsOnOrders()
        {
            UtilsTests.WaitUntilLogsPass();
            _core.NewTree();
            File.WriteAllText(_core.OrdersFile, @"{""orders"":[{""id"":41,""kind"":""RebootDevice""},{""id"":42,""kind"":""getGlobalsCfg""}]}");
            var state = new State();
            var manager = new ServerApiManager(state.HttpRequestGeneralCancelToken.Token) { Context = state, LogLevelThreshold = LogLevel.Info };
            manager.Start();
            try
            {
                manager.QueueLog(new CloudLogMessage(LogLevel.Warning, "to the server", DateTime.Now, 5));
                manager.QueueLog(new CloudLogMessage(LogLevel.Debug, "too verbose", DateTime.Now));
                manager.QueueLog(new CloudLogMessage(LogLevel.Error, "local only", DateTime.Now, false));
                var evt = new CloudEvent(CloudEventType.ClientUpdating);
                manager.QueueEvent(evt);
                evt.End(true, "done");
                manager.QueueEvent(evt);
                Statistics.Instance.AddEntry(new CloudStatisticsMessage("visits", "12", "2024-01-01 10:00:00", 5));

                Assert.True(_core.Saw("logMessage", "\"content\":\"to the server\""));
                EndOf("clientUpdating");
                Assert.True(_core.Saw("updateOrderStatus", "\"orderId\":41,\"success\":true"));
                Assert.True(_core.Saw("updateOrderStatus", "\"orderId\":42,\"success\":false"));
                Assert.True(state.DeviceRebootRequired.TestAndReset());
                Assert.True(_core.Saw("newStatistics", "visits", 30));
                Assert.DoesNotContain(_core.Server.Calls, c => c.Contains("too verbose") || c.Contains("local only"));
            }
            finally
            {
                manager.Stop();
                File.WriteAllText(_core.OrdersFile, "{\"orders\":[]}");
            }
        }

        [Fact]
        public void ProgramThatDiesIsRestartedAndOneThatCannotStartIsGivenUp()
        {
            _core.NewTree();
            var ends = new List<CloudEvent>();
            Action<CloudEvent> ended = e => { lock (ends) ends.Add(e); };
            Logger.EventEnded += ended;
            var dir = Path.Combine(_core.Folder, "dying");
            OsModuleTests.MakeScript(dir, "die.sh", "echo started >> starts.txt");
            var manager = new ProcessManager(() => { });
            manager.Add(21, "dies", FactoryBinder.OS.Process("die.sh", dir, ""), true, false, new Package[0]);
            manager.Add(22, "missing", FactoryBinder.OS.Process("missing.sh", dir, ""), true, false, new Package[0]);
            for (int i = 0; i < 20; i++)
            {
                Thread.Sleep(200);
                manager.Pulse();
            }
            Assert.True(File.ReadAllLines(Path.Combine(dir, "starts.txt")).Length >= 3);
            Assert.True(manager.IsManagingByBlsProgramId(21));
            Assert.False(manager.IsManagingByBlsProgramId(22));
            manager.Stop();
            Logger.EventEnded -= ended;
            // Each death ends the running event as a failure; the stop by the client as a success.
            Assert.Contains(ends, e => e.ProgramId == 21 && e.Success == false);
            Assert.True(ends.Last(e => e.ProgramId == 21).Success);
        }

        [Fact]
        public void ClientSelfUpdateInstallsItsFilesAndAsksForARestart()
        {
            _core.NewTree();
            // The test host has no entry assembly, which the update compares its files with: running
            // an exe's Main in this domain gives it one.
            if (System.Reflection.Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(PelraNoServer.PelraNoStandIn).Assembly.Location);
            var client = Path.Combine(_core.Components, "client");
            Directory.CreateDirectory(Path.Combine(client, "bin"));
            File.WriteAllText(Path.Combine(client, "bin", "client-2.txt"), "new client file");
            var install = Path.Combine(_core.Folder, "install");
            var workDir = Path.Combine(install, "app", "current");
            Directory.CreateDirectory(workDir);
            var previous = Environment.CurrentDirectory;
            Environment.CurrentDirectory = workDir;
            try
            {
                var state = new State();
                UpdateClientBehaviors.Create().Run(state);
                Assert.True(state.ClientUpdateApplied);
                Assert.Equal("new client file", File.ReadAllText(Path.Combine(install, "bin", "client-2.txt")));
                Assert.True(state.ClientRestartRequired.TestAndReset());

                // Already up to date: nothing is applied and no restart is asked for.
                UpdateClientBehaviors.Create().Run(state);
                Assert.False(state.ClientUpdateApplied);
                Assert.False(state.ClientRestartRequired.TestAndReset());
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                Directory.Delete(client, true);
            }
        }
    }

    public class PackageTests
    {
        private class FailsOncePackage : Package
        {
            public int Updates;
            public override string GetAssetFullPath(string assetName) => null;
            public override string GetStorageDirectory() => null;
            public override string Name => "fails once";
            protected override bool UpdateInternal(bool fastCheck)
            {
                if (++Updates == 1) throw new IOException("disk full");
                return true;
            }
            public override UpdateStatus GetUpdateStatus() => UpdateStatus.UpdateAvailable;
            public override IntegrityStatus GetIntegrityStatus(bool fastCheck = false) => IntegrityStatus.Unknown;
            public override bool SupportsLiveUpdates => true;
            protected override string GetUpdateProgressionStatus() => "";
            protected override string GetCurrentFilename() => "";
            public override void Dispose() { }
        }

        [Fact]
        public void AnUpdateThatThrowsLeavesThePackageFreeToUpdateAgain()
        {
            var package = new FailsOncePackage();
            Assert.Throws<IOException>(() => package.Update((status, file) => { }, false));
            Assert.False(package.IsUpdating);
            Assert.True(package.Update((status, file) => { }, false));
            Assert.Equal(2, package.Updates);
        }
    }
}
