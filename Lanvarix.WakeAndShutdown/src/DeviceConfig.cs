/*
 * Name and MAC of one saved device, as stored in the server's JSON config.
 */
namespace Lanvarix.WakeAndShutdown {
    public class DeviceConfig {

        public string Name { get; set; }
        public string MAC { get; set; }

    }
}
