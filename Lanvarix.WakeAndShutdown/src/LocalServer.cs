/*
 * Runs the TCP server that devices connect to. It accepts connections, registers new devices by
 * name, marks devices alive on each beat, and sends a pending shutdown as the reply to the next
 * beat. Devices are loaded from the saved config at construction, and each unknown name that
 * registers is added and saved. AcceptClient serves each connection on its own task, so Devices
 * and _clients are shared across tasks and locked. Waking sends magic packets to every device,
 * while shutting down only sets flags that the alive handling acts on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Lanvarix.WakeAndShutdown {
    public class LocalServer {

        public event Action DevicesListChanged;
        public event Action DevicesStatusChanged;
        public readonly List<Device> Devices = new List<Device>();

        bool _isRunning = false;
        readonly List<TcpClient> _clients = new List<TcpClient>();
        readonly TcpListener _listener;

        LocalServerConfig _config;

        public int Port => _config.Port;
        public LocalServer() {

            this._config = LocalServerConfig.Load();
            foreach (var deviceConfig in _config.Devices) {
                Device device = NewDevice(deviceConfig.Name, deviceConfig.MAC);
                Devices.Add(device);
            }

            // Listens on every IPv4 interface at the configured port; the socket opens only when
            // Start runs.
            _listener = new TcpListener(IPAddress.Any, _config.Port);
        }

        public Task Start() {
            // Raised before accepting, so listeners can show the devices loaded from the config.
            DevicesListChanged?.Invoke();
            _isRunning = true;
            return Task.Run(async () => {
                _listener.Start();
                try {
                    while (_isRunning) {
                        var client = await _listener.AcceptTcpClientAsync();
                        // Not awaited, so one connection's read loop never blocks accepting the
                        // next.
                        _ = AcceptClient(client);
                    }
                } catch (Exception) {
                    try {
                        _listener.Stop();
                        return;
                    } catch (Exception) {
                        return;
                    }
                }
            });
        }

        public void Close() {
            this._isRunning = false;
            _listener.Stop();

            TcpClient[] clients;
            // Copies the list under the lock and closes the clients outside it, because each
            // closed client's task removes itself from the list.
            lock (_clients) clients = _clients.ToArray();
            foreach (var client in clients) {
                client.Close();
            }
        }

        async Task AcceptClient(TcpClient tcpClient) {
            // Clients connect on several tasks at once, so the list is locked; each is removed when
            // its connection ends.
            lock (_clients) this._clients.Add(tcpClient);
            try {

                while (_isRunning) {
                    var stream = tcpClient.GetStream();
                    byte[] buffer = new byte[1024];
                    int readBytes = await stream.ReadAsync(buffer, 0, buffer.Length);

                    // A zero-byte read means the device closed its side.
                    if (readBytes <= 0) {
                        tcpClient.Close();
                        break;
                    }

                    if (readBytes > 0) {
                        string jsonString = Encoding.UTF8.GetString(buffer, 0, readBytes);
                        // A register and the first alive beat can arrive in one read, so each JSON object
                        // in it is taken as a request of its own.
                        foreach (string json in jsonString.Replace("}{", "}\n{").Split('\n')) {
                            var request = Request.FromJson(json);
                            if (request?.Command == "Register") {
                                // Devices is locked wherever this class reads or changes it, since
                                // clients register on their own tasks.
                                bool added = false;
                                lock (Devices) {
                                    // Devices are matched by name only, so a later register under
                                    // a known name keeps the first MAC.
                                    var alreadyRegistered = Devices.Exists(d => d.Name == request.DeviceName);
                                    if (!alreadyRegistered) {
                                        var newDevice = NewDevice(request.DeviceName, request.Params[0]);
                                        this.Devices.Add(newDevice);
                                        this._config.AddDevice(newDevice);
                                        added = true;
                                    }
                                }
                                // Raised only when a new device was added, and only after the lock
                                // is released.
                                if (added) DevicesListChanged?.Invoke();
                            } else if (request?.Command == "Alive") {
                                Device device;
                                lock (Devices) device = Devices.Find(d => d.Name == request.DeviceName);
                                if (device != null) {
                                    device.AliveReceived();

                                    // A flag set by ShutdownAllDevices goes out as the reply to
                                    // this device's next beat. The flag is then cleared, so the
                                    // command is sent once.
                                    if (device.ShutdownRequested) {
                                        var shutdownRequest = new Request { Command = "Shutdown" };
                                        var data = shutdownRequest.ToJsonBytes();
                                        await stream.WriteAsync(data, 0, data.Length);

                                        device.ShutdownRequested = false;
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception) {
                tcpClient.Close();
            }
            // Reached after both a clean close and a failure.
            lock (_clients) this._clients.Remove(tcpClient);
        }

        Device NewDevice(string name, string mac) {
            // Every device gets the configured wake address and port. A WakeAddress that
            // IPAddress.Parse rejects throws here.
            return new Device(name, mac, OnDeviceStatusChanged) {
                WakeEndPoint = new IPEndPoint(IPAddress.Parse(_config.WakeAddress), _config.WakePort)
            };
        }

        void OnDeviceStatusChanged() {
            DevicesStatusChanged?.Invoke();
        }

        /// <summary>
        /// Sends packets one device at a time, working over a snapshot of the list.
        /// </summary>
        public async void WakeAllDevices() {
            Device[] devices;
            lock (Devices) devices = Devices.ToArray();
            foreach (var device in devices) {
                await device.Wake();
            }
        }

        public void ShutdownAllDevices() {
            // A device that is not connected keeps the flag until its next beat arrives.
            lock (Devices) {
                foreach (var device in Devices) {
                    device.ShutdownRequested = true;
                }
            }
        }

        /// <summary>
        /// Returns the first IPv4 address of this host, or null if it has none.
        /// </summary>
        public static string GetLocalIPAddress() {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList) {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    return ip.ToString();
            }
            return null;
        }
    }
}
