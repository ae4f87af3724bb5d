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
        public PelraNoStandIn Server { get; private set; }

        public CoreFixture()
        {
            Directory.CreateDirectory(Components);
            File.WriteAllText(OrdersFile, "{\"orders\":[]}");
            File.WriteAllText(ConfigFile, "{\"logLevel\":\"Info\",\"programs\":[]}");
            StartServer();
        }

        private void StartServer()
        {
            Server = new PelraNoStandIn(47231, ConfigFile, OrdersFile, Components);
            Server.CallPrinted -= Console.WriteLine;
        }

        /// <summary>
        /// Runs the action with the server stopped, then starts it again.
        /// </summary>
        public void Offline(Action action)
        {
            Server.Dispose();
            try { action(); }
            finally { StartServer(); }
        }

        /// <summary>
        /// A fresh client State and behaviour tree, with the modules of the test config bound.
        /// </summary>
        internal (LanneTor.TreeNode<State> root, State state) NewTree()
        {
            if (ZenvoNorClient.Instance == null)
                new ZenvoNorClient(null);
            Factory.FactoryBinder.Bind();
            return (new BehaviorsTree().TreeRoot, new State());
        }

        internal static bool RunUntil(LanneTor.TreeNode<State> root, State state, Func<bool> done, int seconds = 30)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < deadline)
            {
                try { root.Run(state); } catch (Exception) { }
            }
            return done();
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
