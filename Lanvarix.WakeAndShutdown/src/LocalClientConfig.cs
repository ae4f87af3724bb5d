using Newtonsoft.Json;
using System;
using System.IO;

namespace Lanvarix.WakeAndShutdown {
    public class LocalClientConfig {

        static string _configFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Lanvarix";
        static string _configPath = _configFolder + "/wasmClientConfig.json";

        public string ServerIP = "127.0.0.1";
        public int ServerPort = 6001;

        /// <summary>
        /// A missing file, unreadable JSON, or a file that deserializes to null each yield the
        /// defaults. The defaults are written back, so the file exists afterwards.
        /// </summary>
        public static LocalClientConfig Load() {
            Directory.CreateDirectory(_configFolder);

            if (!File.Exists(_configPath)) {
                LocalClientConfig defaultConfig = new LocalClientConfig();
                defaultConfig.Save();
                return defaultConfig;
            }
            try {
                var config = JsonConvert.DeserializeObject<LocalClientConfig>(File.ReadAllText(_configPath));
                if (config == null) {
                    config = new LocalClientConfig();
                    config.Save();
                }
                return config;

            } catch (Exception) {
                LocalClientConfig defaultConfig = new LocalClientConfig();
                defaultConfig.Save();
                return defaultConfig;
            }
        }

        public void Save() {
            // Overwrites the whole file with the public fields, which are what get serialized.
            File.WriteAllText(_configPath, JsonConvert.SerializeObject(this));
        }
    }
}
