/*
 * Hands out one HttpClient per distinct HttpClientConfiguration and keeps it in a static cache, so
 * requests with equal settings share one client and its connections. A new client gets a handler
 * that uses the default credentials, the configured redirect rule and, optionally, the system
 * proxy. It also gets the configured timeout and a User-Agent built from the assembly version, and
 * the ServicePoint for its base address is tuned. If tuning fails, the error goes to LogError, or
 * to the console when nothing subscribes, and the client is still returned.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Belsavan.HttpLibrary
{
	public class HttpClientFactory
	{
		private static readonly ConcurrentDictionary<HttpClientConfiguration, HttpClient> _httpClients = new ConcurrentDictionary<HttpClientConfiguration, HttpClient>();

		public static readonly ProductInfoHeaderValue DefaultUserAgent;

		public static event Action<string> LogError;


		static HttpClientFactory()
		{
			// ServicePointManager is process-wide, so this lets the operating system choose TLS
			// versions for every connection in the process.
			ServicePointManager.SecurityProtocol  = SecurityProtocolType.SystemDefault;

			DefaultUserAgent = new ProductInfoHeaderValue("Belsavan.HttpLibrary", typeof(HttpClientFactory).Assembly.GetName().Version.ToString());
		}

		public static HttpClient GetOrCreate(HttpClientConfiguration configuration)
		{
			// Under concurrent first calls CreateClient can run more than once for one key, but
			// only one client is stored and returned to all callers.
			return _httpClients.GetOrAdd(configuration, CreateClient);
		}

		private static HttpClient CreateClient(HttpClientConfiguration configuration)
		{
			var httpClientHandler = new HttpClientHandler
			{
				AllowAutoRedirect = configuration.AllowRedirect,
				PreAuthenticate = true,
				UseDefaultCredentials = true,
				UseProxy = configuration.UseDefaultProxyWithUserCredentials
			};

			if (configuration.UseDefaultProxyWithUserCredentials)
			{
				var proxy = WebRequest.GetSystemWebProxy();
				proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
				httpClientHandler.Proxy = proxy;
			}

			var httpClient = new HttpClient(httpClientHandler);

			httpClient.DefaultRequestHeaders.UserAgent.Add(DefaultUserAgent);
			httpClient.BaseAddress = configuration.BaseAddress;
			// TimeoutMs is in milliseconds, so the default 10000 gives a ten-second timeout.
			httpClient.Timeout = new TimeSpan(0, 0, 0, 0, configuration.TimeoutMs);
			// ServicePoint settings are looked up by address, so a client without a base address
			// is left untuned.
			if (httpClient.BaseAddress != null)
			{

				try
				{

					ServicePoint sp = null;
					if (configuration.UseDefaultProxyWithUserCredentials)
					{
						sp = ServicePointManager.FindServicePoint(httpClient.BaseAddress, WebRequest.GetSystemWebProxy());
					}
					else
					{
						sp = ServicePointManager.FindServicePoint(httpClient.BaseAddress);
					}

					if (sp != null)
					{
						// Pooled connections to this address are closed and reopened at least
						// every five minutes; the limit caps how many run in parallel.
						sp.ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
						sp.ConnectionLimit = configuration.ConnectionLimit;
					}

				}
				catch (Exception e)
				{
					var msg = string.Format("HttpLibrary : Failed to set ConnexionLeaseTimeout. {0} : {1}", e.GetType().Name, e.Message);
					if (LogError != null)
					{
						LogError.Invoke(msg);
					}
					else
					{
						Console.WriteLine(msg);
					}
				}
			}
			return httpClient;
		}
	}
}
