namespace ZenvoNor.Win32.Splashscreen
{
    internal class Program
    {
        /// <summary>
        /// Also entered inside the shadow-copy domain, where the client starts.
        /// </summary>
        private static void Main(string[] args)
        {
            new DynamicLoader.Launcher();
        }
    }
}
