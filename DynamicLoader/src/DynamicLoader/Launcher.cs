#region using

using ZenvoNor;

using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

#endregion using

namespace DynamicLoader {

    /// <summary>
    /// Runs twice per process: once in the default domain to create the shadow-copy domain, and
    /// again inside that domain through the re-executed entry point.
    /// </summary>
    internal sealed class Launcher {
        #region constructors

        public Launcher() {
            // In the default domain, only build the child domain and return; the client must never
            // start here.
            if (AppDomain.CurrentDomain.IsDefaultAppDomain()) {
                MakeDomain("shadow");
                return;
            }

            // Registered only in the child domain, so only assemblies loaded after shadow copying
            // is on are logged.
            AppDomain.CurrentDomain.AssemblyLoad += (sender, args) =>
            {
                try {
                    // Dynamic assemblies have no file location, so their full name is printed
                    // instead.
                    if (!args.LoadedAssembly.IsDynamic)
                        Console.WriteLine("ASM LOADED: " + args.LoadedAssembly.Location);
                    else
                        Console.WriteLine("DYNAMIC ASM LOADED : " + args.LoadedAssembly.FullName);
                }
                catch (Exception e) {
                    Console.WriteLine("Could not display loaded assembly location of {0} : {1} ", args.LoadedAssembly.FullName, e.Message);
                }
            };

            // We are in the new AppDomain
            // Continue with the rest of the application now that
            // shadow copy is installed
            Bootstrap();
        }

        #endregion constructors

        #region methods

        [MethodImpl(MethodImplOptions.NoInlining)] // make sure it runs in the new shadow copy domain
        private void Bootstrap() {
            // ZenvoNorClient is given a null configuration, cast to pick the ConfigData constructor
            // overload.
            var client = new ZenvoNorClient((ZenvoNorClient.ConfigData)null);
            client.Run();
        }

        private static void MakeDomain(string path) {
            // The old cache is deleted so stale shadow copies are not reused; a failed delete is
            // only logged and startup goes on.
            if (Directory.Exists(path)) {
                try {
                    Directory.Delete(path, true);
                }
                catch (Exception e) {
                    Console.WriteLine("Failed to delete shadow copy directory: " + e.GetType().Name + ": " + e.Message);
                }
            }

            // The subdomain needs its own shadow copy path
            var shadowCopySetup = new AppDomainSetup {
                ApplicationName = "subdomain",
                ShadowCopyFiles = "true",
                CachePath = path,
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
            };

            // The child domain shares the parent's evidence and configuration file.
            var shadowCopyDomain = AppDomain.CreateDomain("subdomain", AppDomain.CurrentDomain.Evidence, shadowCopySetup);

            try {
                string assemblyPath = Assembly.GetEntryAssembly().Location;
                // Blocks until the re-entered Main returns in the child domain.
                shadowCopyDomain.ExecuteAssembly(assemblyPath);
            }
            catch (Exception e) {
                Console.WriteLine(e.GetType().FullName + ": " + e.Message);
                Console.WriteLine("source: " + e.Source);
                Console.WriteLine("inner exception: " + e.InnerException?.GetType());
                Console.WriteLine("target site: " + e.TargetSite?.Name);
                Console.WriteLine(e.StackTrace);
                foreach (var k in e.Data.Keys)
                    Console.WriteLine("{0} : {1}", k, e.Data[k]);

                // With a debugger attached, break instead of exiting so the failure can be
                // inspected.
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
                else
                    Environment.Exit(1);
            }
        }
        #endregion methods
    }
}
