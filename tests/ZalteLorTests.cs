using System;
using System.IO;
using System.Text;
using Belsavan.HttpLibrary;
using Belsavan.ZalteLor;
using Belsavan.ZalteLor.Http;
using Xunit;

namespace ZenvoNor.Tests
{
    public class ZalteLorTests : IDisposable
    {
        private readonly LoopbackHttpServer _server = new LoopbackHttpServer();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "zaltelor-" + Guid.NewGuid().ToString("N"));

        private ZalteLorClient NewClient(string manifestUrl)
        {
            return new ZalteLorClient(Path.Combine(_dir, "store"), manifestUrl,
                new ZalteLorHttpClient(new HttpClientConfiguration(new Uri(manifestUrl), 5000, 2, false), 2));
        }

        private static string Read(ZalteLorClient client, string asset) => File.ReadAllText(client.GetFilePathUnsafe(asset));

        public void Dispose()
        {
            _server.Dispose();
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void FirstSyncDownloadsVerifiesAndCopiesEveryFile()
        {
            var url = _server.PublishManifest("pkg", ("a.txt", "alpha"), ("sub/b.txt", "beta"));
            using (var client = NewClient(url))
            {
                Assert.Equal(IntegrityState.ManifestMissing, client.GetState().Integrity);
                Assert.Equal(UpdateStatus.UpdateApplied, client.UpdateSync());
                var state = client.GetState();
                Assert.Equal(SyncState.Valid, state.Sync);
                Assert.Equal(IntegrityState.Valid, state.Integrity);
                Assert.Equal(UpdateStatus.AlreadyUpToDate, client.UpdateSync());

                var dest = Path.Combine(_dir, "copy");
                client.CopyFilesTo(dest);
                Assert.Equal("beta", File.ReadAllText(Path.Combine(dest, "sub", "b.txt")));
                using (var reader = new StreamReader(client.OpenStream("a.txt")))
                    Assert.Equal("alpha", reader.ReadToEnd());
            }
            // A new client reads the stored manifest.
            using (var client = NewClient(url))
                Assert.Equal("alpha", Read(client, "a.txt"));
        }

        [Fact]
        public void CorruptedLocalFileIsDetectedAndRepaired()
        {
            var url = _server.PublishManifest("pkg", ("a.txt", "alpha"));
            using (var client = NewClient(url))
            {
                client.UpdateSync();
                File.WriteAllText(client.GetFilePathUnsafe("a.txt"), "alphX");
                Assert.Equal(IntegrityState.Corrupted, client.GetState().Integrity);
                Assert.Equal(UpdateStatus.UpdateApplied, client.UpdateSync());
                Assert.Equal(IntegrityState.Valid, client.GetState().Integrity);
                Assert.Equal("alpha", Read(client, "a.txt"));
            }
        }

        [Fact]
        public void ManifestWhoseHashDoesNotMatchItsFileFailsAndKeepsTheOldManifest()
        {
            var url = _server.PublishManifest("pkg", ("a.txt", "alpha"));
            using (var client = NewClient(url))
            {
                client.UpdateSync();
                _server.PublishManifest("pkg", ("a.txt", "gamma"));
                _server.Files["pkg/files/a.txt"] = Encoding.UTF8.GetBytes("gammX");
                Assert.Equal(UpdateStatus.FileDownloadFailed, client.UpdateSync());
                Assert.Equal("alpha", Read(client, "a.txt"));
            }
            using (var client = NewClient(url))
                Assert.Equal("alpha", Read(client, "a.txt"));

            _server.Files.TryRemove("pkg/manifest.json", out _);
            using (var client = NewClient(url))
            {
                Assert.Equal(UpdateStatus.ManifestDownloadFailed, client.UpdateSync());
                Assert.Equal(SyncState.Unknown, client.GetState().Sync);
            }
        }

        [Fact]
        public void RollbackReturnsToTheBackupManifestUntilOldFilesAreDeleted()
        {
            var url = _server.PublishManifest("pkg", ("a.txt", "v1"));
            using (var client = NewClient(url))
            {
                Assert.False(client.TryPerformRollback());
                client.UpdateSync();
                _server.PublishManifest("pkg", ("a.txt", "v2"));
                Assert.Equal(UpdateStatus.UpdateApplied, client.UpdateSync());
                Assert.Equal("v2", Read(client, "a.txt"));

                Assert.True(client.TryPerformRollback());
                Assert.Equal("v1", Read(client, "a.txt"));
                Assert.False(client.TryPerformRollback());

                Assert.Equal(UpdateStatus.UpdateApplied, client.UpdateSync());
                var storage = Path.GetDirectoryName(client.GetFilePathUnsafe("a.txt"));
                Assert.Equal(2, Directory.GetFiles(storage).Length);
                client.DeleteOldFiles();
                Assert.Single(Directory.GetFiles(storage));
                Assert.Equal("v2", Read(client, "a.txt"));
                Assert.False(client.TryPerformRollback());
            }
        }

        [Fact]
        public void CopyFilesToRefusesAPathThatLeavesTheFolder()
        {
            var url = _server.PublishManifest("pkg", ("ok.txt", "fine"), ("../evil.txt", "bad"));
            _server.Files["pkg/evil.txt"] = _server.Files["pkg/files/../evil.txt"];
            using (var client = NewClient(url))
            {
                Assert.Equal(UpdateStatus.UpdateApplied, client.UpdateSync());
                var dest = Path.Combine(_dir, "copy");
                client.CopyFilesTo(dest);
                Assert.True(File.Exists(Path.Combine(dest, "ok.txt")));
                Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
            }
        }
    }
}
