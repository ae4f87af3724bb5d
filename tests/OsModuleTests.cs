using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Factory;
using Factory.Base;
using Module.OS.Win32;
using Xunit;

namespace ZenvoNor.Tests
{
    public class OsModuleTests
    {
        internal static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "ZenvoNor.slnx"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        internal static string MakeScript(string dir, string name, string body)
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        [Fact]
        public void ProcessStartsFromARelativeTargetRunsAndIsKilled()
        {
            var dir = Path.Combine(Path.GetTempPath(), "proc-" + Guid.NewGuid().ToString("N"));
            MakeScript(Path.Combine(dir, "bin"), "app.sh", "pwd > started.txt\nsleep 30");
            var process = new Win32OperatingSystemFactory().Process("bin/app.sh", dir, "");
            Assert.Equal(Path.GetFullPath(dir), process.WorkingDirectory);
            Assert.False(process.IsRunning);

            process.Start();
            Assert.True(process.IsRunning);
            Assert.ThrowsAny<Exception>(() => process.Start());
            var started = Path.Combine(dir, "started.txt");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(started) && File.ReadAllText(started).Length > 0, 5000));
            Assert.Equal(Path.GetFullPath(dir), File.ReadAllText(started).Trim());

            process.Kill();
            Assert.True(SpinWait.SpinUntil(() => !process.IsRunning, 5000));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MissingTargetFailsToStart()
        {
            var process = new Win32OperatingSystemFactory().Process("missing.exe", Path.GetTempPath(), "");
            Assert.ThrowsAny<Exception>(() => process.Start());
            Assert.False(process.IsRunning);
        }

        [Fact]
        public void AnnounceInformationComesFromThisMachine()
        {
            var os = new Win32OperatingSystemFactory();
            var prettyName = File.ReadLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Split('=')[1].Trim('"');
            Assert.Equal(prettyName, os.GetOSEdition());
            Assert.Contains($"({Environment.ProcessorCount} cores", os.GetCPUInfo());
            var memKb = double.Parse(File.ReadLines("/proc/meminfo").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            Assert.StartsWith($"{memKb * 1024 / (1 << 30):0.##} GB, 1x", os.GetRAMInfo());
            Assert.StartsWith(Environment.UserName + ", ", os.GetLoggedUser());
            Assert.Contains(TimeZoneInfo.Local.Id, os.GetOSTimezone());
            Assert.False(string.IsNullOrEmpty(os.GetOSLanguage()));
        }

        [Fact]
        public void ShutdownAndRebootReachTheShutdownCommand()
        {
            var record = Path.Combine(Path.GetTempPath(), "shutdown-" + Guid.NewGuid().ToString("N"));
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs") + ":" + path);
            Environment.SetEnvironmentVariable("SHUTDOWN_RECORD", record);
            try
            {
                var os = new Win32OperatingSystemFactory();
                os.ShutdownDevice();
                os.RebootDevice();
                Assert.Equal(new[] { "/f /t 10 /s", "/f /t 10 /r" }, File.ReadAllLines(record));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("SHUTDOWN_RECORD", null);
                File.Delete(record);
            }
        }

        public class TestFrontend : FrontendFactory {}

        [Fact]
        public void BinderCreatesTheFactoriesTheConfigNames()
        {
            try
            {
                FactoryBinder.Bind(new NameValueCollection());
                Assert.Null(FactoryBinder.OS);
                Assert.Equal(typeof(FrontendFactory), FactoryBinder.Frontend.GetType());

                FactoryBinder.Bind(new NameValueCollection
                {
                    ["OperatingSystemFactory"] = "Module.OS.Win32.Win32OperatingSystemFactory, Module.OS.Win32",
                    ["FrontendFactory"] = typeof(TestFrontend).AssemblyQualifiedName
                });
                Assert.IsType<Win32OperatingSystemFactory>(FactoryBinder.OS);
                Assert.IsType<TestFrontend>(FactoryBinder.Frontend);

                Assert.ThrowsAny<Exception>(() => FactoryBinder.Bind(new NameValueCollection { ["OperatingSystemFactory"] = "No.Such.Factory, Nowhere" }));
            }
            finally
            {
                FactoryBinder.Bind(new NameValueCollection());
            }
        }
    }
}
