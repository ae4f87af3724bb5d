/*
 * Defines the JSON message both sides exchange: a command, a device name and string parameters.
 * FromJson returns null for bad JSON, and callers skip null results.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace Lanvarix.WakeAndShutdown {
    public class Request {
        public string Command;
        public readonly List<string> Params = new List<string>();
        public string DeviceName;

        public static Request FromJson(string json) {
            try {
                return JsonConvert.DeserializeObject<Request>(json);
            } catch (Exception) {
                return null;
            }
        }

        public string ToJson() {
            return JsonConvert.SerializeObject(this);
        }

        public byte[] ToJsonBytes() {
            string jsonString = JsonConvert.SerializeObject(this);
            // Encoding.ASCII turns any character outside ASCII into a question mark.
            return Encoding.ASCII.GetBytes(jsonString);
        }
    }
}
