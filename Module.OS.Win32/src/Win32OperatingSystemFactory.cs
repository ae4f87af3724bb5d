/*
 * Windows implementation of the operating-system factory. It issues power commands through the
 * shutdown tool, builds Win32Process instances for launching programs, and answers
 * system-information queries. Those queries read from WMI, the registry, .NET culture and
 * time-zone data, and the current Windows identity. The query methods share no state and run a
 * fresh WMI search or registry read on every call, so each result reflects the machine at call
 * time. RAM details come from Win32_PhysicalMemory, with two private helpers that turn numeric
 * form-factor and SMBIOS type codes into names.
 */
using System;
using Factory.Base;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.Win32;
using System.Globalization;
using System.IO;

namespace Module.OS.Win32
{
    public class Win32OperatingSystemFactory : OperatingSystemFactory
    {
        private const string CancelHint = " (cancel with shutdown /a).";

        public override void ShutdownDevice()
        {
            // force killing processes (f), wait 10s before shutting down (t), turn off machine (s)
            ExecuteAndExit("shutdown", "/f /t 10 /s");
        }

        public override void RebootDevice()
        {
            // force killing processes (f), wait 10s before shutting down (t), reboot machine (r)
            ExecuteAndExit("shutdown", "/f /t 10 /r");
        }

        /// <summary>
        /// The target is joined to the working directory and made absolute: "C:\app" plus
        /// "bin\tool.exe" gives "C:\app\bin\tool.exe". A rooted target replaces the directory,
        /// because Path.Combine keeps a rooted second argument.
        /// </summary>
        public override IProcess Process(string target, string workingDirectory, string arguments) => new Win32Process(Path.GetFullPath(Path.Combine(workingDirectory, target)), workingDirectory, arguments);

        /// <summary>
        /// Both the restart hook and the init hook do nothing on this platform, and newProcess is
        /// ignored.
        /// </summary>
        protected override void ClientRestartInternal(Process newProcess) {}

        protected override void InitInternal() {}

        public override string GetOSEdition()
        {
            string display = "";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            ManagementObject os = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
            // No WMI object leaves the result as an empty string, while an object without a
            // Caption yields null.
            if (os != null)
            {
                // edition like "Microsoft Windows 10 Pro"
                display = os["Caption"]?.ToString();
            }

            return display;
        }

        public override string GetOSVersion()
        {
            string display = "";

            // marketing display version e.g. 23H2, 22H2
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                display = key?.GetValue("DisplayVersion")?.ToString();
                // An empty DisplayVersion counts as missing, so ReleaseId is tried next; a key
                // that cannot be opened leaves the result null.
                if (string.IsNullOrEmpty(display))
                    display = key?.GetValue("ReleaseId")?.ToString(); // fallback
            }

            return display;
        }

        public override string GetOSLanguage()
        {
            var ui = CultureInfo.InstalledUICulture;
            return $"{ui.EnglishName} ({ui.Name})";
        }

        public override string GetOSTimezone()
        {
            var tz = TimeZoneInfo.Local;
            // Daylight saving is tested for the current local moment, so the flag prints True or
            // False for the time of the call.
            return $"{tz.DisplayName} ({tz.Id}), dst: {tz.IsDaylightSavingTime(DateTime.Now)}";
        }

        public override string GetCPUInfo()
        {
            string cpu = "";
            foreach (ManagementObject mo in new ManagementObjectSearcher("select * from Win32_Processor").Get())
            {
                // Unlike the label-prefixed strings, this format has no "CPU: " prefix, and the
                // last processor enumerated wins.
                cpu = $"{mo["Name"]} ({mo["NumberOfCores"]} cores / {mo["NumberOfLogicalProcessors"]} threads)";
            }
            return cpu;
        }

        public override string GetRAMInfo()
        {
            string ram = "";

            // iterate over all memory modules (DIMMs)
            ManagementObjectCollection memCollection = new ManagementObjectSearcher("select * from Win32_PhysicalMemory").Get();
            int dimmCount = 0;
            ManagementObject firstDimm = null;

            // Every module is counted, but only the first is kept; its capacity, speed, form
            // factor and type describe all of them.
            foreach (var item in memCollection)
            {
                dimmCount++;
                if (firstDimm == null)
                    firstDimm = (ManagementObject)item;
            }

            if (firstDimm != null)
            {
                double capacityBytes = Convert.ToDouble(firstDimm["Capacity"]);
                double capacityGB = capacityBytes / (1 << 30);
                string speed = firstDimm["Speed"].ToString();

                string formFactor = GetMemoryFormFactor(Convert.ToUInt16(firstDimm["FormFactor"]));
                string memType = GetMemoryType(Convert.ToUInt16(firstDimm["SMBIOSMemoryType"]));

                // Example: two modules, the first reporting 8589934592 bytes, type 26, form factor
                // 8 and speed 3200. Then capacityGB is 8 and the result is "16 GB, 2x DDR4 DIMM 8
                // GB 3200 MHz". With no modules, ram stays empty.
                ram = $"{capacityGB * dimmCount:0.##} GB, {dimmCount}x {memType} {formFactor} {capacityGB:0.##} GB {speed} MHz";
            }

            return ram;
        }

        public override string GetGPUInfo()
        {
            string gpu = "";
            foreach (ManagementObject mo in new ManagementObjectSearcher("select * from Win32_VideoController").Get())
            {
                gpu = $"{mo["Name"]} (Driver {mo["DriverVersion"]})";
            }
            return gpu;
        }

        public override string GetLoggedUser()
        {
            WindowsPrincipal pricipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            var claims = pricipal.Claims;
            var adminClaimID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
            // The user counts as an administrator when any claim of the current token carries the
            // BUILTIN\Administrators SID string as its value.
            var isAdmin = claims.Any(c => c.Value == adminClaimID);
            string user = Environment.UserName + ", " + (isAdmin ? "administrator" : "standard user");
            return user;
        }

        private static string GetMemoryFormFactor(ushort code)
        {
            string formFactor = "";

            switch (code)
            {
                case 0x08: formFactor = "DIMM"; break;
                case 0x0C: formFactor = "SODIMM"; break;
                case 0x09: formFactor = "TSOP"; break;
                // Unmapped codes still produce text, e.g. code 0 gives "unknown (0)", so the RAM
                // string never has a blank slot.
                default: formFactor = $"unknown ({code})"; break;
            }

            return formFactor;
        }

        private static string GetMemoryType(ushort code)
        {
            string memType = "";

            // Memory type codes per SMBIOS spec
            switch (code)
            {
                case 20: memType = "DDR"; break;
                case 21: memType = "DDR2"; break;
                case 24: memType = "DDR3"; break;
                case 26: memType = "DDR4"; break;
                case 27: memType = "LPDDR"; break; // Low power DDR (mobile)
                case 28: memType = "LPDDR2"; break;
                case 29: memType = "LPDDR3"; break;
                case 30: memType = "LPDDR4"; break;
                case 34: memType = "DDR5"; break;
                case 35: memType = "LPDDR5"; break;
                // Any type code not listed falls back to the same "unknown (code)" form.
                default: memType = $"unknown ({code})"; break;
            }

            return memType;
        }
    }
}
