using System;
using System.Collections.Specialized;
using System.Configuration;
using Belsavan.HttpLibrary;

namespace Utils
{
    /// <summary>
    /// Settings of this installation, read once from the appSettings of the exe's config file:
    /// CloudApiUrl, CloudApiTimeoutMs, FileSyncTimeoutMs, FileSyncConnectionLimit, UseProxy,
    /// LocalDataStoragePath, ClientZalteLorUrl and ShowQuitButton.
    /// </summary>
    public class Locales
    {
        private static Locales _instance;

        public static Locales Instance => _instance ?? (_instance = new Locales(ConfigurationManager.AppSettings));

        public readonly CloudApiConfig CloudApi;
        public readonly HttpConnectionConfig FileSyncHttpConnection;
        public readonly string LocalDataStoragePath;
        public readonly bool ShowQuitButton;
        private readonly string _clientZalteLorUrl;

        private Locales(NameValueCollection settings)
        {
            bool useProxy = bool.Parse(settings["UseProxy"] ?? "false");
            CloudApi = new CloudApiConfig(settings["CloudApiUrl"], int.Parse(settings["CloudApiTimeoutMs"] ?? "10000"), useProxy);
            FileSyncHttpConnection = new HttpConnectionConfig(int.Parse(settings["FileSyncTimeoutMs"] ?? "60000"),
                int.Parse(settings["FileSyncConnectionLimit"] ?? "4"), useProxy);
            LocalDataStoragePath = settings["LocalDataStoragePath"] ?? "programs";
            _clientZalteLorUrl = settings["ClientZalteLorUrl"];
            ShowQuitButton = bool.Parse(settings["ShowQuitButton"] ?? "false");
        }

        public string GetZalteLorClientUrl() => _clientZalteLorUrl;

        /// <summary>
        /// Connection settings for one kind of server; GetHttpConfig binds them to the server of a
        /// given URL.
        /// </summary>
        public class HttpConnectionConfig
        {
            public readonly int TimeoutMs;
            public readonly int ConnectionLimit;
            public readonly bool UseProxy;

            public HttpConnectionConfig(int timeoutMs, int connectionLimit, bool useProxy)
            {
                TimeoutMs = timeoutMs;
                ConnectionLimit = connectionLimit;
                UseProxy = useProxy;
            }

            public HttpClientConfiguration GetHttpConfig(string url)
            {
                return new HttpClientConfiguration(new Uri(url, UriKind.Absolute), TimeoutMs, ConnectionLimit, UseProxy);
            }
        }

        public class CloudApiConfig : HttpConnectionConfig
        {
            public readonly string Url;

            public CloudApiConfig(string url, int timeoutMs, bool useProxy) : base(timeoutMs, 2, useProxy)
            {
                Url = url;
            }

            public HttpClientConfiguration GetApiHttpConfig() => GetHttpConfig(Url);
        }
    }
}
