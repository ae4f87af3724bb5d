using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Belsavan.HttpLibrary;

namespace Belsavan.ZalteLor.Http
{
    public enum DownloadResult
    {
        Unknown,
        Success,
        FatalError,
        TooManyFailedAttempts
    }

    public delegate void DownloadStringCallback(DownloadResult result, string data);

    public delegate void DownloadFileCallback(DownloadResult result, FileDownloadInfo info);

    public delegate void ExceptionHandlerDelegate(Exception ex);

    /// <summary>
    /// One file to download into StorageFileInfo; Callback is told the result.
    /// </summary>
    public class FileDownloadInfo
    {
        public Uri Uri;
        public FileInfo StorageFileInfo;
        public long Size;
        public string Filename;
        public DownloadFileCallback Callback;
    }

    public interface IZalteLorHttpClient : IDisposable
    {
        string DownloadStringSync(string url, out DownloadResult result);

        Task DownloadFilesAsync(IEnumerable<FileDownloadInfo> infos);

        event ExceptionHandlerDelegate ExceptionHandler;
    }

    /// <summary>
    /// Downloads through the shared HttpClient of a configuration, at most ConnectionLimit files at
    /// once. A failed request is tried again up to maxAttemptsPerRequest times in all; a 4xx answer
    /// is final at once.
    /// </summary>
    public sealed class ZalteLorHttpClient : IZalteLorHttpClient
    {
        private readonly System.Net.Http.HttpClient _client;
        private readonly int _maxAttemptsPerRequest;
        private readonly SemaphoreSlim _slots;

        public event ExceptionHandlerDelegate ExceptionHandler = e => { };

        public ZalteLorHttpClient(HttpClientConfiguration config, int maxAttemptsPerRequest)
        {
            _client = HttpClientFactory.GetOrCreate(config);
            _maxAttemptsPerRequest = Math.Max(1, maxAttemptsPerRequest);
            _slots = new SemaphoreSlim(Math.Max(1, config.ConnectionLimit));
        }

        private async Task<DownloadResult> Attempt(Uri uri, Func<HttpContent, Task> read)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (var response = await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        int code = (int)response.StatusCode;
                        if (code >= 400 && code < 500)
                        {
                            ExceptionHandler(new HttpRequestException($"{uri}: HTTP {code}"));
                            return DownloadResult.FatalError;
                        }
                        response.EnsureSuccessStatusCode();
                        await read(response.Content).ConfigureAwait(false);
                        return DownloadResult.Success;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler(ex);
                    if (attempt >= _maxAttemptsPerRequest)
                        return DownloadResult.TooManyFailedAttempts;
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }
        }

        public string DownloadStringSync(string url, out DownloadResult result)
        {
            string content = null;
            result = Attempt(new Uri(url, UriKind.Absolute), async c => content = await c.ReadAsStringAsync().ConfigureAwait(false))
                .GetAwaiter().GetResult();
            return result == DownloadResult.Success ? content : null;
        }

        public Task DownloadFilesAsync(IEnumerable<FileDownloadInfo> infos)
        {
            return Task.WhenAll(infos.Select(async info =>
            {
                await _slots.WaitAsync().ConfigureAwait(false);
                DownloadResult result;
                try
                {
                    result = await Attempt(info.Uri, async content =>
                    {
                        info.StorageFileInfo.Directory?.Create();
                        using (var output = info.StorageFileInfo.Create())
                            await content.CopyToAsync(output).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                }
                finally
                {
                    _slots.Release();
                }
                try
                {
                    info.Callback?.Invoke(result, info);
                }
                catch (Exception ex)
                {
                    ExceptionHandler(ex);
                }
            }).ToList());
        }

        public void Dispose()
        {
            // The HttpClient is shared through HttpClientFactory and stays open.
            _slots.Dispose();
        }
    }
}
