namespace Belsavan.ZalteLor.ServerDataExchange
{
    /// <summary>
    /// Manifest as the server sends it (JSON): data.zalteLorVersion and data.files, each with its
    /// uri (absolute, or relative to the manifest), relativePath, 32-char md5 hex hash and fileSize.
    /// </summary>
    public class ServerManifest
    {
        public class ManifestData
        {
            public string ZalteLorVersion;
            public ManifestFile[] Files;
        }

        public class ManifestFile
        {
            public string Uri;
            public string RelativePath;
            public string Hash;
            public long FileSize;
        }

        public ManifestData Data;
    }
}
