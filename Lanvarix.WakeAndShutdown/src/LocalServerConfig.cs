/*
 * Persists the server's port, wake target and known devices as JSON in the shared application data
 * folder. Load falls back to defaults when the file is missing, unparseable or null, and writes
 * those defaults back to disk. Changes to the device list reach disk through AddDevice and
 * RemoveDevice, which save right after each change.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Lanvarix.WakeAndShutdown {
    public class LocalServerConfig {

        static string _configFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Lanvarix";
        static string _configPath = _configFolder + "/wasmServerConfig.json";

        public int Port = 6001;
        /// <summary>
        /// Where wake packets go (the LAN broadcast unless set).
        /// </summary>
        public string WakeAddress = "255.255.255.255";
        /// <summary>
        /// Port 9 is the usual Wake-on-LAN port.
        /// </summary>
        public int WakePort = 9;
        public List<DeviceConfig> Devices = new List<DeviceConfig>();

        public static LocalServerConfig Load() {
            Directory.CreateDirectory(_configFolder);

            if (!File.Exists(_configPath)) {
                LocalServerConfig defaultConfig = new LocalServerConfig();
                defaultConfig.Save();
                return defaultConfig;
            }
            try {
                var config = JsonConvert.DeserializeObject<LocalServerConfig>(File.ReadAllText(_configPath));
                if (config == null) {
                    config = new LocalServerConfig();
                    config.Save();
                }
                return config;

            } catch (Exception) {
                LocalServerConfig defaultConfig = new LocalServerConfig();
                defaultConfig.Save();
                return defaultConfig;
            }
        }

        /// <summary>
        /// Rewrites the whole file from all public fields.
        /// </summary>
        void Save() {
            File.WriteAllText(_configPath, JsonConvert.SerializeObject(this));
        }

        public void AddDevice(Device device) {
            this.Devices.Add(new DeviceConfig { Name = device.Name, MAC = device.MAC });
            Save();
        }

        public void RemoveDevice(string deviceName) {
            // Removes every entry with that name, so duplicates go too. The file is saved even
            // when nothing matched.
            this.Devices.RemoveAll(d => d.Name == deviceName);
            Save();
        }
    }
}
