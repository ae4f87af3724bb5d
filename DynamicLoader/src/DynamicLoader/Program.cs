using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace DynamicLoader
{
    internal sealed class Launcher
    {
        public Launcher() {
            // Runs twice: first in the default domain, then inside the shadow-copy domain, which
            // takes the else branch.
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                MakeDomain("shadow");
            }
            else {
                // Attached before Bootstrap so the client's assemblies are logged too.
                AppDomain.CurrentDomain.AssemblyLoad += (AssemblyLoadEventHandler)((sender, args) =>
               {
                   try
                   {
                       if (!args.LoadedAssembly.IsDynamic) Console.WriteLine("ASM LOADED: " + args.LoadedAssembly.Location);
                       else Console.WriteLine("DYNAMIC ASM LOADED : " + args.LoadedAssembly.FullName);
                   }
                   catch (Exception e)
                   {
                       Console.WriteLine(String.Format("Could not display loaded assembly location of {0} : {1} ", args.LoadedAssembly.FullName, e.Message));
                   }

               });

                Bootstrap();

            }


        }


        /// <summary>
        /// Not inlined, so client types load when this method compiles, after the handler is
        /// attached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Bootstrap() {
            new ZenvoNor.ZenvoNorClient(null).Run();
        }

        private static void MakeDomain(string path) {
            if (Directory.Exists(path))
            {
                try
                {
                    // Clears copies left by an earlier run; on failure startup continues.
                    Directory.Delete(path, true);
                }
                catch (Exception ex) { Console.WriteLine("Failed to delete shadow copy directory: " + ex.GetType().Name + ": " + ex.Message); }
            }

            // ConfigurationFile is passed on so both domains read the same config file.
            AppDomainSetup setup = new AppDomainSetup()
            {
                ApplicationName = "subdomain",
                ShadowCopyFiles = "true",
                CachePath = path,
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
            };

            AppDomain subdomain = AppDomain.CreateDomain("subdomain", AppDomain.CurrentDomain.Evidence, setup);

            try
            {
                // Runs this executable again inside the new domain.
                subdomain.ExecuteAssembly(Assembly.GetEntryAssembly().Location);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().FullName + ": " + e.Message);
                Console.WriteLine("source: " + e.Source);
                Console.WriteLine("inner exception: " + (e.InnerException?.GetType().ToString() ?? "null"));
                Console.WriteLine("target site: " + (e.TargetSite?.Name ?? "null"));
                Console.WriteLine(e.StackTrace);

                foreach (var k in e.Data.Keys)
                {
                    Console.WriteLine("{0} : {1}", k, e.Data[k]);
                }

                // Without a debugger, exits with code 1.
                if (Debugger.IsAttached) Debugger.Break();
                else Environment.Exit(1);
            }

        }
    }
}
