// STAND-IN: not the PelraNo cloud API. A plain replacement server, on 127.0.0.1 and a given port, so
// the client can run here. It answers every endpoint the client's PelraNo requests post to, with the
// {"success", "message", "data"} wrapper in camelCase:
//   getClientConfig  the device configuration from a JSON file ("{server}" in it becomes this server's URL)
//   pollClient       the orders of a JSON file ({"orders":[...]}), each handed out once
//   announceClient   Ok with a server UUID made at start
//   getLicence       always refuses: no licence is ever granted
//   beginEvent       a fresh deviceEventId each; the rest (endEvent, logMessage, newStatistics,
//                    updateOrderStatus, requestShutdownDeviceGroup, newToken) are only printed.
// Every call is printed on one line. GET /components/<folder> serves that sub-folder of the components
// folder as a ZalteLor manifest (real md5s, root-relative URIs), GET /components/<path> serves a file as
// it is (a .tgz, or a manifest's file); anything else is 404.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace PelraNoServer
{
    public sealed class PelraNoStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _configFile;
        private readonly string _ordersFile;
        private readonly string _componentsFolder;
        private readonly HashSet<int> _handedOutOrders = new HashSet<int>();
        private int _nextEventId;

        public readonly string BaseUrl;
        public readonly string ServerUuid = Guid.NewGuid().ToString();
        public readonly List<string> Calls = new List<string>();
        public event Action<string> CallPrinted = Console.WriteLine;

        public PelraNoStandIn(int port, string configFile, string ordersFile, string componentsFolder)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            _configFile = configFile;
            _ordersFile = ordersFile;
            _componentsFolder = componentsFolder;
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "PelraNo stand-in" }.Start();
        }

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Print($"error {context.Request.Url.AbsolutePath}: {ex.Message}");
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Print(string line)
        {
            lock (Calls) Calls.Add(line);
            CallPrinted?.Invoke(line);
        }

        private void Handle(HttpListenerContext context)
        {
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Trim('/');
            if (context.Request.HttpMethod == "GET" && path.StartsWith("components/"))
            {
                ServeComponent(context, path.Substring("components/".Length));
                return;
            }

            JObject body = ReadBody(context.Request);
            object data;
            string printed = body.ToString(Formatting.None);
            switch (path)
            {
                case "announceClient":
                    data = new { status = "Ok", serverUUID = ServerUuid };
                    break;
                case "getClientConfig":
                    data = JObject.Parse(File.ReadAllText(_configFile).Replace("{server}", BaseUrl.TrimEnd('/')));
                    break;
                case "pollClient":
                    var orders = File.Exists(_ordersFile) ? (JArray)JObject.Parse(File.ReadAllText(_ordersFile))["orders"] : new JArray();
                    lock (_handedOutOrders)
                        data = new { orders = new JArray(orders.Where(o => _handedOutOrders.Add((int)o["id"]))) };
                    printed = JsonConvert.SerializeObject(data);
                    break;
                case "getLicence":
                    data = new { status = "NoLicence", licence = (string)null };
                    break;
                case "beginEvent":
                    data = new { deviceEventId = Interlocked.Increment(ref _nextEventId) };
                    printed += " -> deviceEventId " + _nextEventId;
                    break;
                case "endEvent":
                case "logMessage":
                case "newStatistics":
                case "updateOrderStatus":
                case "requestShutdownDeviceGroup":
                case "newToken":
                    data = new { };
                    break;
                default:
                    Print($"404 {context.Request.HttpMethod} /{path}");
                    context.Response.StatusCode = 404;
                    return;
            }
            Print($"{path} {printed}");
            Reply(context, new { success = true, message = "", data });
        }

        private static JObject ReadBody(HttpListenerRequest request)
        {
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                text = reader.ReadToEnd();
            if ((request.ContentType ?? "").StartsWith("application/json"))
                return text.Length == 0 ? new JObject() : JObject.Parse(text);
            NameValueCollection form = HttpUtility.ParseQueryString(text);
            var fields = new JObject();
            foreach (string key in form.AllKeys.Where(k => k != null))
                fields[key] = form[key];
            return fields;
        }

        private static void Reply(HttpListenerContext context, object answer)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            }));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private void ServeComponent(HttpListenerContext context, string relative)
        {
            var root = Path.GetFullPath(_componentsFolder);
            var full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(root))
            {
                context.Response.StatusCode = 404;
            }
            else if (Directory.Exists(full))
            {
                var files = Directory.GetFiles(full, "*", SearchOption.AllDirectories).Select(file =>
                {
                    var relativePath = file.Substring(full.Length + 1).Replace('\\', '/');
                    return new
                    {
                        uri = "/components/" + relative.Trim('/') + "/" + relativePath,
                        relativePath,
                        hash = Md5Hex(file),
                        fileSize = new FileInfo(file).Length
                    };
                }).ToArray();
                Print($"manifest /components/{relative} ({files.Length} files)");
                Reply(context, new { success = true, data = new { zalteLorVersion = "1", files } });
            }
            else if (File.Exists(full))
            {
                using (var file = File.OpenRead(full))
                    file.CopyTo(context.Response.OutputStream);
            }
            else
            {
                Print($"404 GET /components/{relative}");
                context.Response.StatusCode = 404;
            }
        }

        private static string Md5Hex(string file)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(file))
                return string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
        }
    }

    internal static class Program
    {
        /// <summary>
        /// PelraNoServer.exe port device-config.json orders.json components-folder
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: PelraNoServer.exe <port> <device config .json> <orders .json> <components folder>");
                return 2;
            }
            using (var server = new PelraNoStandIn(int.Parse(args[0]), args[1], args[2], args[3]))
            {
                Console.WriteLine($"PelraNo stand-in on {server.BaseUrl}, server UUID {server.ServerUuid}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
