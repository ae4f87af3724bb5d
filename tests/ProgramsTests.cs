using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Module.Frontend.Splashscreen;
using Utils.Logging;
using Xunit;
using ZenvoNor.Logging;

namespace ZenvoNor.Tests
{
    [Collection("core")]
    public class ProgramsTests
    {
        private readonly CoreFixture _core;

        public ProgramsTests(CoreFixture core)
        {
            _core = core;
        }

        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        [Fact]
        public void SplashscreenShowsTheClientStateTakesLogLinesAndEndsOnClose()
        {
            var frontend = new SplashscreenFrontendFactory();
            var exited = new ManualResetEventSlim();
            frontend.Exit += exited.Set;
            var form = Field<Form>(frontend, "_form");
            Assert.True(form.Visible);

            frontend.OnMainTaskChanged("Configuring client...");
            frontend.OnSubTaskChanged("Downloading configuration (attempt {0}/{1})", 1, 2);
            frontend.SetVersionNumber("1.2.3.4");
            frontend.OnServerConnectionStatusChanged(true, "Connected");
            Assert.Equal("Configuring client...", Field<Label>(form, "_mainTaskLabel").Text);
            Assert.Equal("Downloading configuration (attempt 1/2)", Field<Label>(form, "_subTaskLabel").Text);
            Assert.Equal("1.2.3.4", Field<Label>(form, "_versionNumber").Text);
            Assert.Equal("Connected", Field<Label>(form, "_serverStatus").Text);
            Assert.Equal("Configuring client...", frontend.MainTask);

            frontend.OnMessageLogged(new CloudLogMessage(LogLevel.Error, "a log line", DateTime.Now, 3));
            var evt = new CloudEvent(CloudEventType.ClientRunning);
            frontend.OnEventStarted(evt);
            evt.End(true);
            frontend.OnEventEnded(evt);

            frontend.Close();
            Assert.True(exited.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void SplashscreenProgramRunsTheClientInAShadowCopyDomain()
        {
            File.WriteAllText(_core.ConfigFile, "{\"logLevel\":\"Info\",\"programs\":[]}");
            var built = Path.Combine(OsModuleTests.RepoRoot, "DynamicLoader", "Splashscreen", "bin", "Debug", "net48");
            var install = Path.Combine(_core.Folder, "splash");
            CoreTests.CopyDirectory(built, install);
            var config = Path.Combine(install, "ZenvoNor.Win32.Splashscreen.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:8231", "127.0.0.1:47231"));

            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(install, "ZenvoNor.Win32.Splashscreen.exe")}\"")
            {
                WorkingDirectory = install, UseShellExecute = false, RedirectStandardOutput = true
            };
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = install;
            var output = new StringBuilder();
            using (var process = Process.Start(start))
            {
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                try
                {
                    Assert.True(_core.Saw("announceClient", "\"clientVersion\":\"1.0.0.0\"", 60));
                    Assert.True(_core.Saw("getClientConfig", "", 30));
                }
                finally
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            lock (output)
                Assert.Contains(Path.Combine(install, "shadow") + "/", output.ToString());
        }
    }
}
