using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lanvarix.WakeAndShutdown;
using Xunit;

namespace ZenvoNor.Tests
{
    public class LanvarixTests : IDisposable
    {
        private static readonly string Folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Lanvarix";
        private static readonly string ServerConfig = Folder + "/wasmServerConfig.json";
        private static readonly string ClientConfig = Folder + "/wasmClientConfig.json";
        private readonly int _port = HttpLibraryTests.FreePort();
        private readonly int _wakePort = HttpLibraryTests.FreePort();
        private LocalServer _server;
        private LocalClient _client;

        public LanvarixTests()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(ServerConfig, $"{{\"Port\":{_port},\"WakeAddress\":\"127.0.0.1\",\"WakePort\":{_wakePort},\"Devices\":[{{\"Name\":\"kiosk\",\"MAC\":\"01-23-45-67-89-AB\"}}]}}");
            File.WriteAllText(ClientConfig, $"{{\"ServerIP\":\"127.0.0.1\",\"ServerPort\":{_port}}}");
        }

        public void Dispose()
        {
            _client?.Stop();
            _server?.Close();
            File.Delete(ServerConfig);
            File.Delete(ClientConfig);
        }

        private static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < deadline) Thread.Sleep(50);
            return condition();
        }

        private void StartBoth(Action<LocalClient> hook = null)
        {
            _server = new LocalServer();
            _server.Start();
            _client = new LocalClient();
            hook?.Invoke(_client);
            _client.Start();
            Assert.True(WaitFor(() => _server.Devices.Exists(d => d.Name == Environment.MachineName && d.IsAlive)));
        }

        [Fact]
        public void RegistrationAddsTheDeviceAndSavesIt()
        {
            StartBoth();
            Assert.Contains("\"" + Environment.MachineName + "\"", File.ReadAllText(ServerConfig));
            Assert.Contains("kiosk", File.ReadAllText(ServerConfig));
        }

        [Fact]
        public void ShutdownOrderReachesTheRegisteredClient()
        {
            var received = new ManualResetEventSlim();
            StartBoth(c => c.ShutdownCommandReceived += received.Set);
            Assert.False(received.Wait(1500));
            _server.ShutdownAllDevices();
            Assert.True(received.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void ClientWaitsQuietlyForAServerThatWentAwayAndGetsOrdersOnceItIsBack()
        {
            var received = new ManualResetEventSlim();
            StartBoth(c => c.ShutdownCommandReceived += received.Set);
            _server.Close();
            // The closed connection is not read again and again at full speed meanwhile.
            var cpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
            Thread.Sleep(2000);
            Assert.InRange((System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime - cpu).TotalMilliseconds, 0, 1000);

            _server = new LocalServer();
            _server.Start();
            Assert.True(WaitFor(() => _server.Devices.Exists(d => d.Name == Environment.MachineName && d.IsAlive)));
            _server.ShutdownAllDevices();
            Assert.True(received.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void AliveBeatsTurnADeviceAliveAndTheirAbsenceTurnsItBack()
        {
            int changes = 0;
            var device = new Device("d", "01-23-45-67-89-AB", () => Interlocked.Increment(ref changes));
            Assert.False(device.IsAlive);
            device.AliveReceived();
            Assert.True(device.IsAlive);
            device.AliveReceived();
            Assert.Equal(1, changes);
            Assert.True(WaitFor(() => !device.IsAlive, 5));
            Assert.Equal(2, changes);
        }

        [Fact]
        public void WakePacketGoesToTheConfiguredAddress()
        {
            _server = new LocalServer();
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, _wakePort)))
            {
                receiver.Client.ReceiveTimeout = 5000;
                _server.WakeAllDevices();
                IPEndPoint from = null;
                var packet = receiver.Receive(ref from);
                Assert.Equal(6 + 16 * 6, packet.Length);
                for (int i = 0; i < 6; i++) Assert.Equal(0xFF, packet[i]);
                for (int i = 0; i < 16; i++)
                    Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB }, new ArraySegment<byte>(packet, 6 + i * 6, 6));
            }
        }
    }
}
