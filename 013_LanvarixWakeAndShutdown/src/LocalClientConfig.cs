using Newtonsoft.Json;
using System;
using System.IO;

namespace Lanvarix.WakeAndShutdown {
    public class LocalClientConfig {

        static string _configFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Lanvarix";
        static string _configPath = _configFolder + "/wasmClientConfig.json";

        public string ServerIP = "127.0.0.1";
        public int ServerPort = 6001;

        public static LocalClientConfig Load() {
            Directory.CreateDirectory(_configFolder);

            if (!File.Exists(_configPath)) {
                LocalClientConfig defaultConfig = new LocalClientConfig();
                defaultConfig.Save();
                return defaultConfig;
            }
            try {
                string str = File.ReadAllText(_configPath);
                var c = JsonConvert.DeserializeObject<LocalClientConfig>(str);
                if (c == null) {
                    c = new LocalClientConfig();
                    c.Save();
                }
                return c;

            } catch (Exception) {
                LocalClientConfig defaultConfig = new LocalClientConfig();
                defaultConfig.Save();
                return defaultConfig;
            }
        }

        public void Save() {
            string a = JsonConvert.SerializeObject(this);
            File.WriteAllText(_configPath, a);
        }
    }
}
