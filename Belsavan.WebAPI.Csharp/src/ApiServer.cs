/*
 * Serializes access to one lazily created HTTP connection per server. Callers get it through
 * GetConnectionContext in a using block: constructing LockContext waits on the event and creates
 * the connection on first use, and Dispose sets the event so the next waiting caller proceeds.
 * Later requests reuse the same connection object.
 */
using System;
using System.Threading;
using Belsavan.HttpClient;

namespace Belsavan.WebAPI.Csharp
{
    public class ApiServer
    {
        public readonly string Url;
        private HttpConnection _httpConnection;
        private readonly bool _useHttps;
        /// <summary>
        /// Created signaled, so the first caller passes without waiting.
        /// </summary>
        private readonly AutoResetEvent _connectionAvailableEvent = new AutoResetEvent(true);

        public ApiServer(string url)
        {
            Url = url;
            var uri = new Uri(url);
            // Only the scheme is kept, and Uri throws here if the URL cannot be parsed.
            _useHttps = uri.Scheme == "https";
        }

        protected virtual HttpConnection HttpConnectionProvider()
        {
            return HttpConnection.Create(_useHttps, 0, 0);
        }

        private HttpConnection LockConnection()
        {
            // The auto-reset event lets one caller through at a time, which also covers the
            // lazy creation below.
            _connectionAvailableEvent.WaitOne();
            return _httpConnection = _httpConnection ?? HttpConnectionProvider();
        }

        private void ReleaseConnection()
        {
            _connectionAvailableEvent.Set();
        }

        internal struct LockContext : IDisposable
        {
            public readonly HttpConnection Connection;

            private readonly ApiServer _server;
            
            public LockContext(ApiServer server)
            {
                _server = server;
                Connection = server.LockConnection();
            }

            public void Dispose()
            {
                _server.ReleaseConnection();
            }
        }

        internal LockContext GetConnectionContext()
        {
            return new LockContext(this);
        }
    }
}
