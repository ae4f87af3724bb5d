/*
 * Reads hardware and OS descriptions from WMI and the registry and formats each as a display
 * string. Every method is static and keeps no state, so they can be called in any order. The OS
 * edition comes from the first Win32_OperatingSystem object and the version from the
 * CurrentVersion registry key. The CPU, RAM and GPU strings carry a label prefix such as "CPU: ".
 */
using System;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace Module.OS.Win32
{
    public class SystemAbout
    {
        public static string GetOSEdition()
        {
            string display = "";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            ManagementObject os = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
            if (os != null)
            {
                // edition like "Microsoft Windows 10 Pro"
                display = os["Caption"]?.ToString();
            }
            return display;
        }

        public static string GetOSVersion()
        {
            string display = "";

            // marketing display version e.g. 23H2, 22H2
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                // If the key cannot be opened, display becomes null. ReleaseId is read only when
                // DisplayVersion is missing or empty, and if both are missing the method returns
                // null rather than an empty string.
                display = key?.GetValue("DisplayVersion")?.ToString();
                if (string.IsNullOrEmpty(display))
                    display = key?.GetValue("ReleaseId")?.ToString(); // fallback
            }
            return display;
        }

        public static string GetCpuInfo()
        {
            string cpu = "";
            foreach (ManagementObject mo in new ManagementObjectSearcher("select * from Win32_Processor").Get())
            {
                // Each pass overwrites cpu, so with several processors only the last one
                // enumerated is reported, and with none the result stays empty.
                cpu = $"CPU: {mo["Name"]} ({mo["NumberOfCores"]} cores / {mo["NumberOfLogicalProcessors"]} threads)";
            }
            return cpu;
        }

        public static string GetRamInfo()
        {
            string ram = "";
            foreach (ManagementObject mo in new ManagementObjectSearcher("select * from Win32_ComputerSystem").Get())
            {
                double totalRam = Convert.ToDouble(mo["TotalPhysicalMemory"]);
                // 1 << 30 is 1073741824 bytes, so 17179869184 bytes prints as "RAM: 16 GB", and a
                // fractional total keeps at most two decimals, e.g. "16.5".
                ram = $"RAM: {totalRam / (1 << 30):0.##} GB";
            }
            return ram;
        }

        public static string GetGpuInfo()
        {
            string gpu = "";
            foreach (ManagementObject mo in new ManagementObjectSearcher("select * from Win32_VideoController").Get())
            {
                // As with the CPU, only the last video controller enumerated survives the loop.
                gpu = $"GPU: {mo["Name"]} (Driver {mo["DriverVersion"]})";
            }
            return gpu;
        }
    }
}
