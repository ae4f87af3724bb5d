/*
 * Keeps a machine connected to the server over TCP, registers it by machine name and MAC, and
 * sends an alive beat every second. It raises ShutdownCommandReceived when the server answers with
 * a Shutdown request. Start runs the whole session on the thread pool: Connect blocks and retries
 * each second until it connects, then the alive loop and the listening loop share one stream until
 * Stop clears _isRunning. The alive loop does the reconnecting, and the listening loop waits and
 * then reads from whatever stream is current. SetServerAddress saves a new address and restarts
 * the session against it.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvarix.WakeAndShutdown {
    public class LocalClient {

        public event Action<string> Log;
        public event Action ShutdownCommandReceived;

        bool _isRunning = false;

        LocalClientConfig _config;
        TcpClient _tcpClient;
        NetworkStream _networkStream;

        /// <summary>
        /// Off by default, so nothing reaches the console unless the host turns it on.
        /// </summary>
        public bool ConsoleMessagesEnabled = false;

        string _serverIp;
        int _serverPort;

        const int _connectPeriodMs = 1000;
        const int _alivePeriodMs = 1000;

        Request _registerRequest;
        Request _aliveRequest;

        public LocalClient() {
            _config = LocalClientConfig.Load();
            _serverIp = _config.ServerIP;
            _serverPort = _config.ServerPort;

            // Both requests are built once and serialized again on each send. The register request
            // carries the MAC as its only parameter, which the server reads as Params[0].
            _registerRequest = new Request { Command = "Register", DeviceName = Environment.MachineName };
            _registerRequest.Params.Add(GetMacAddress());
            _aliveRequest = new Request { Command = "Alive", DeviceName = Environment.MachineName };
        }

        public Task Start() {
            return Task.Run(ConnectAndStart);
        }

        async Task ConnectAndStart() {
            _isRunning = true;
            Connect();

            // Both loops run until Stop; only after both end are the stream and client closed
            // here.
            await Task.WhenAll(StartAliveLoop(), StartListening());

            _networkStream?.Close();
            _tcpClient?.Close();
        }

        void Connect() {

            int connectCounter = 0;
            while (_isRunning) {
                try {
                    // The leading carriage return redraws one console line, and the dot count
                    // cycles from one to four: counter 0 shows one dot, 3 shows four, and 4 shows
                    // one again.
                    ConsoleWrite($"\rTrying to connect to WASM server: {_serverIp}:{_serverPort} {new string('.', 1 + connectCounter % 4).PadRight(4, ' ')}");
                    // Closes any client left from a lost connection before opening a new one.
                    _tcpClient?.Close();
                    _tcpClient = new TcpClient(_serverIp, _serverPort);
                    _networkStream = _tcpClient.GetStream();
                    ConsoleWriteLine("\nConnected to WASM server");
                    Log?.Invoke($"Connected to WASM server: {_serverIp}:{_serverPort}");
                    // Every successful connect registers again, so a restarted server learns about
                    // the device again.
                    Register();
                    break;
                } catch (Exception) {
                    connectCounter++;
                    Thread.Sleep(_connectPeriodMs);
                }
            }
        }

        void Register() {
            try {
                ConsoleWriteLine("Register device");
                var regData = _registerRequest.ToJsonBytes();
                _networkStream.Write(regData, 0, regData.Length);
            } catch (Exception) {
                ConsoleWriteLine($"Disconnection");
                Log?.Invoke($"WASM server disconnected");
                // A failed register starts a new connect, which registers again once it succeeds.
                Connect();
            }
        }

        async Task StartAliveLoop() {
            int aliveCounter = 0;
            while (_isRunning) {
                try {
                    ConsoleWrite($"\rSending alive requests {new string('.', 1 + aliveCounter % 4).PadRight(4, ' ')}");
                    var data = _aliveRequest.ToJsonBytes();
                    await _networkStream.WriteAsync(data, 0, data.Length);
                    aliveCounter++;
                    // Awaited, so the loop yields even when the write completed at once and the
                    // listening loop gets to start.
                    await Task.Delay(_alivePeriodMs);
                } catch (Exception) {
                    ConsoleWriteLine($"\nDisconnection");
                    Log?.Invoke($"WASM server disconnected");
                    // Reconnecting swaps in a new stream, which the listening loop uses on its
                    // next read.
                    Connect();
                }
            }
        }

        async Task StartListening() {
            while (_isRunning) {
                try {
                    byte[] answerBuffer = new byte[1024];
                    // Each read of up to 1024 bytes is parsed as one whole request.
                    int readBytes = await _networkStream.ReadAsync(answerBuffer, 0, answerBuffer.Length);
                    if (readBytes > 0) {
                        string jsonString = Encoding.UTF8.GetString(answerBuffer, 0, readBytes);
                        var request = Request.FromJson(jsonString);
                        if (request != null) {
                            if (request.Command == "Shutdown") {
                                ConsoleWriteLine("\nShutdown command received");
                                // Handlers run on the listening loop, so a handler that blocks
                                // holds up further reads.
                                ShutdownCommandReceived?.Invoke();
                            }
                        }
                    } else {
                        // The server closed the connection: wait for the alive loop to reconnect.
                        await Task.Delay(_connectPeriodMs);
                    }
                } catch (Exception) {
                    // A failed read waits for the alive loop to reconnect instead of retrying at once.
                    await Task.Delay(_connectPeriodMs);
                }
            }
        }

        public void Stop() {
            // Clearing the flag first keeps Connect and both loops from starting another round.
            _isRunning = false;
            // Closing the connection ends a read still waiting on it, so the loops stop.
            _tcpClient?.Close();
            ConsoleWriteLine("\nClosing WASM client ...");
        }

        string GetMacAddress() {
            var macAddress = "";

            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces()) {
                // The loopback interface has no MAC address to wake.
                if (networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback) {
                    // The address comes as hex digits with no separators. If no interface
                    // qualifies, the method returns an empty string.
                    macAddress = networkInterface.GetPhysicalAddress().ToString();
                    break;
                }
            }
            return macAddress;
        }


        void ConsoleWriteLine(string message) {
            if (!ConsoleMessagesEnabled) return;
            Console.WriteLine(message);
        }
        void ConsoleWrite(string message) {
            if (!ConsoleMessagesEnabled) return;
            Console.Write(message);
        }

        public void SetServerAddress(string serverIp, int serverPort) {
            Stop();
            // Waits two seconds after Stop before saving and restarting, so the old loops can
            // reach their flag checks.
            Thread.Sleep(2000);
            _config.ServerIP = serverIp;
            _config.ServerPort = serverPort;
            _config.Save();
            _serverIp = serverIp;
            _serverPort = serverPort;
            // The new session's task is not awaited, so this method returns as soon as the session
            // has started.
            Start();
        }
    }
}
