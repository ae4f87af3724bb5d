using System;
using Microsoft.Win32;

namespace Module.Frontend.Launcher
{
    /// <summary>
    /// Whether the Visual C++ runtime (x64) of at least a given version is installed, as its
    /// installer records it in the registry.
    /// </summary>
    internal static class VCRedistCheck
    {
        public static bool IsVersionInstalled(int major, int minor)
        {
            try
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                           .OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
                {
                    if (key == null || Convert.ToInt32(key.GetValue("Installed", 0)) != 1)
                        return false;
                    int installedMajor = Convert.ToInt32(key.GetValue("Major", 0));
                    int installedMinor = Convert.ToInt32(key.GetValue("Minor", 0));
                    return installedMajor > major || (installedMajor == major && installedMinor >= minor);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// JSON text to objects, for the skin configuration.
    /// </summary>
    internal static class JsonSerialization
    {
        public static T ParseJsonString<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }
}
