/*
 * Tracks one machine's online state from alive beats and wakes it with a Wake-on-LAN magic packet.
 * A beat marks the device alive at once, while a one-second timer marks it offline once no beat
 * has come for over two seconds. Both paths raise StatusChanged only when the state actually
 * changes. ShutdownRequested is a flag that other code sets and clears; nothing in this class
 * reads it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Timers;

namespace Lanvarix.WakeAndShutdown {
    public class Device {

        public string Name { get; set; }
        public string MAC { get; set; }

        public event Action StatusChanged;

        public bool IsAlive { get; private set; }
        public bool ShutdownRequested = false;
        /// <summary>
        /// Defaults to the limited broadcast address on port 9; the owner may replace it after
        /// construction.
        /// </summary>
        public IPEndPoint WakeEndPoint = new IPEndPoint(IPAddress.Broadcast, 9);

        Timer _aliveTimer;
        DateTime _lastAliveTime;
        readonly TimeSpan _timeOut = TimeSpan.FromMilliseconds(2000);
        public Device(string name, string mac, Action statusChanged) {
            this.Name = name;
            this.MAC = mac;
            this.StatusChanged = statusChanged;
            // The check runs every second against the two-second limit, so a device whose beats
            // stop shows offline after between two and three seconds. It starts here and runs on
            // the thread pool.
            _aliveTimer = new Timer(1000);
            _aliveTimer.Elapsed += CheckAliveStatus;
            _aliveTimer.AutoReset = true;
            _aliveTimer.Start();
        }

        public async Task Wake() {
            var magicPacket = CreateMagicPacket();
            using (var udpClient = new UdpClient())
                await udpClient.SendAsync(magicPacket, magicPacket.Length, WakeEndPoint);
        }

        private byte[] CreateMagicPacket() {
            var header = Enumerable.Repeat((byte)0xFF, 6);
            var macBytes = PhysicalAddress.Parse(MAC).GetAddressBytes();
            // Sixteen copies of the MAC follow the six 0xFF bytes, so a 6-byte MAC gives a
            // 102-byte packet.
            var body = Enumerable.Repeat(macBytes, 16).SelectMany(mac => mac);
            return header.Concat(body).ToArray();
        }

        // Alive beats and the timer run on different threads, so the status changes under a lock.
        readonly object _statusLock = new object();

        public void AliveReceived() {
            lock (_statusLock) {
                this._lastAliveTime = DateTime.Now;
                if (!IsAlive) {
                    IsAlive = true;
                    // Handlers run while the lock is held, on whichever thread delivered the beat.
                    StatusChanged?.Invoke();
                }
            }
        }

        void CheckAliveStatus(object sender, ElapsedEventArgs e) {
            lock (_statusLock) {
                if ((DateTime.Now - _lastAliveTime) > _timeOut && IsAlive) {
                    IsAlive = false;
                    StatusChanged?.Invoke();
                }
            }
        }
    }
}
