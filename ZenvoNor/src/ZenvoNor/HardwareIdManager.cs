using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace ZenvoNor
{
    /// <summary>
    /// A stable id of this machine: a hash of its name and the hardware addresses of its network
    /// interfaces, so it stays the same across runs and restarts.
    /// </summary>
    internal static class HardwareIdManager
    {
        public static string ComputeHardwareId()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Length > 0 && a.Trim('0').Length > 0)
                .OrderBy(a => a, StringComparer.Ordinal);
            var source = Environment.MachineName + "|" + string.Join("|", addresses);
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(source)).Take(16).Select(b => b.ToString("x2")));
        }
    }
}
