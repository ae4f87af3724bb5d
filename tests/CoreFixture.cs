using System;
using System.IO;
using System.Linq;
using System.Threading;
using PelraNoServer;
using Xunit;

namespace ZenvoNor.Tests
{
    /// <summary>
    /// The PelraNo stand-in on the port the test config names (App.config), with a device
    /// configuration, orders and components in a temporary folder that each test fills.
    /// </summary>
    public sealed class CoreFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"));
        public string ConfigFile => Path.Combine(Folder, "device-config.json");
        public string OrdersFile => Path.Combine(Folder, "orders.json");
        public string Components => Path.Combine(Folder, "components");
        public readonly PelraNoStandIn Server;

        public CoreFixture()
        {
            Directory.CreateDirectory(Components);
            File.WriteAllText(OrdersFile, "{\"orders\":[]}");
            File.WriteAllText(ConfigFile, "{\"logLevel\":\"Info\",\"programs\":[]}");
            Server = System.Threading.Tasks.Task.Run(() => new PelraNoStandIn(47231, ConfigFile, OrdersFile, Components)).Result;
            Server.CallPrinted -= Console.WriteLine;
        }

        public bool Saw(string start, string contains = "", int seconds = 20)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            do
            {
                lock (Server.Calls)
                    if (Server.Calls.Any(c => c.StartsWith(start) && c.Contains(contains)))
                        return true;
                Thread.Sleep(100);
            } while (DateTime.Now < deadline);
            return false;
        }

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("core")]
    public class CoreCollection : ICollectionFixture<CoreFixture> {}
}
