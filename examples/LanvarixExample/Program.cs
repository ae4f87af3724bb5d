using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lanvarix.WakeAndShutdown;

namespace LanvarixExample
{
    /// <summary>
    /// Wake-and-shutdown example on loopback: a server and a client, registration, alive beats, a
    /// shutdown order and a wake packet sent to 127.0.0.1 (set in the server's config file).
    /// Usage: LanvarixExample.exe [server port] [wake port]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 6001;
            int wakePort = args.Length > 1 ? int.Parse(args[1]) : 6009;
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Lanvarix";
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "/wasmServerConfig.json",
                $"{{\"Port\":{port},\"WakeAddress\":\"127.0.0.1\",\"WakePort\":{wakePort},\"Devices\":[]}}");
            File.WriteAllText(folder + "/wasmClientConfig.json", $"{{\"ServerIP\":\"127.0.0.1\",\"ServerPort\":{port}}}");
            Console.WriteLine($"Configs written in {folder}: server on port {port}, wake packets to 127.0.0.1:{wakePort}");

            var server = new LocalServer();
            var alive = new ManualResetEventSlim();
            var shutdown = new ManualResetEventSlim();
            server.DevicesListChanged += () => Console.WriteLine("Server: devices " + string.Join(", ", server.Devices.ConvertAll(d => d.Name + " (" + d.MAC + ")")));
            server.DevicesStatusChanged += () =>
            {
                foreach (var d in server.Devices.ToArray())
                    Console.WriteLine($"Server: {d.Name} is {(d.IsAlive ? "alive" : "not alive")}");
                if (server.Devices.Exists(d => d.IsAlive)) alive.Set();
            };
            server.Start();

            var client = new LocalClient();
            client.Log += m => Console.WriteLine("Client: " + m);
            client.ShutdownCommandReceived += () => { Console.WriteLine("Client: shutdown order received"); shutdown.Set(); };
            client.Start();

            if (!alive.Wait(TimeSpan.FromSeconds(10))) { Console.WriteLine("No device turned alive"); return 1; }

            Console.WriteLine("Server: ordering every device to shut down");
            server.ShutdownAllDevices();
            if (!shutdown.Wait(TimeSpan.FromSeconds(10))) { Console.WriteLine("The shutdown order did not arrive"); return 1; }

            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, wakePort)))
            {
                receiver.Client.ReceiveTimeout = 5000;
                Console.WriteLine("Server: waking every device");
                server.WakeAllDevices();
                IPEndPoint from = null;
                byte[] packet = receiver.Receive(ref from);
                Console.WriteLine($"Wake packet of {packet.Length} bytes received on 127.0.0.1:{wakePort}: {BitConverter.ToString(packet, 0, Math.Min(12, packet.Length))}...");
            }

            client.Stop();
            server.Close();
            Console.WriteLine("Done");
            return 0;
        }
    }
}
