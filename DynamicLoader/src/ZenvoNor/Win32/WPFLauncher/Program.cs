using DynamicLoader;

namespace ZenvoNor.Win32.WPFLauncher {

    internal class Program {
        #region methods

        private static void Main(string[] args) {
            // The constructor alone does all the work, including starting the client.
            new Launcher();
        }
        #endregion methods
    }
}
