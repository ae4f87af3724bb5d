using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace ZenvoNor.Tests
{
    /// <summary>
    /// Serves in-memory files on 127.0.0.1 for the tests; unknown paths answer 404.
    /// </summary>
    public sealed class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        public readonly string BaseUrl;

        public LoopbackHttpServer()
        {
            BaseUrl = $"http://127.0.0.1:{HttpLibraryTests.FreePort()}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body))
                    context.Response.OutputStream.Write(body, 0, body.Length);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public static string Md5Hex(byte[] data)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Publishes the files under folder/files/ and their manifest at folder/manifest.json.
        /// </summary>
        public string PublishManifest(string folder, params (string path, string content)[] files)
        {
            var entries = files.Select(f =>
            {
                var bytes = Encoding.UTF8.GetBytes(f.content);
                Files[folder + "/files/" + f.path] = bytes;
                return new { uri = "files/" + f.path, relativePath = f.path, hash = Md5Hex(bytes), fileSize = bytes.Length };
            }).ToArray();
            Files[folder + "/manifest.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
                new { success = true, data = new { zalteLorVersion = "1", files = entries } }));
            return BaseUrl + folder + "/manifest.json";
        }

        public void Dispose() => _listener.Close();
    }
}
