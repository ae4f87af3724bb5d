// STAND-IN: not WMI. A small replacement for System.Management, built and used instead of the
// framework assembly where the OS is not Windows (Mono's throws NotImplementedException). It
// answers the Win32_* classes that the Win32 OS module queries, from /proc, /etc/os-release and
// the runtime: Win32_OperatingSystem, Win32_Processor, Win32_ComputerSystem, Win32_PhysicalMemory
// (one module holding all memory) and Win32_VideoController (none known here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties) {}
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose() {}
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _className;

        /// <summary>
        /// Takes "SELECT * FROM class"; only the class name is used.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
            _className = Regex.Match(queryString, @"from\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public ManagementObjectCollection Get()
        {
            var objects = new List<ManagementObject>();
            switch (_className.ToLowerInvariant())
            {
                case "win32_operatingsystem":
                    objects.Add(Obj("Caption", OsRelease("PRETTY_NAME") ?? Environment.OSVersion.ToString(), "Version", OsRelease("VERSION_ID")));
                    break;
                case "win32_processor":
                    objects.Add(Obj("Name", CpuInfo("model name") ?? CpuInfo("Hardware") ?? "unknown processor",
                        "NumberOfCores", Environment.ProcessorCount, "NumberOfLogicalProcessors", Environment.ProcessorCount));
                    break;
                case "win32_computersystem":
                    objects.Add(Obj("TotalPhysicalMemory", MemTotalBytes()));
                    break;
                case "win32_physicalmemory":
                    objects.Add(Obj("Capacity", MemTotalBytes(), "Speed", 0, "FormFactor", (ushort)0, "SMBIOSMemoryType", (ushort)0));
                    break;
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose() {}

        private static ManagementObject Obj(params object[] pairs)
        {
            var properties = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
                properties[(string)pairs[i]] = pairs[i + 1];
            return new ManagementObject(properties);
        }

        private static string ValueOf(string file, string key, char separator)
        {
            if (!File.Exists(file))
                return null;
            var line = File.ReadLines(file).FirstOrDefault(l => l.Split(separator)[0].Trim() == key);
            return line?.Substring(line.IndexOf(separator) + 1).Trim().Trim('"');
        }

        private static string OsRelease(string key) => ValueOf("/etc/os-release", key, '=');

        private static string CpuInfo(string key) => ValueOf("/proc/cpuinfo", key, ':');

        private static ulong MemTotalBytes()
        {
            var kb = ValueOf("/proc/meminfo", "MemTotal", ':');
            return kb == null ? 0 : ulong.Parse(kb.Split(' ')[0]) * 1024;
        }
    }
}
