using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using tar_cs;
using System.IO.Compression;
using Belsavan.HttpLibrary;
using Utils;
using Utils.Logging;

namespace ZenvoNor.ProcessManagement.Packages
{
    /// <summary>
    /// Package filled by downloading a gzip-compressed tar archive and extracting it over the
    /// storage directory. Old files are never deleted, only overwritten.
    /// </summary>
    internal class TgzPackage : Package
    {
        private readonly string _name;
        private readonly string _url;
        private readonly string _storageDirectory;

        public TgzPackage(string name, string url, string storageDirectory)
        {
            _name = name;
            _url = url;
            _storageDirectory = storageDirectory;
        }


        public override string GetAssetFullPath(string assetName)
        {
            var path = Path.Combine(_storageDirectory, assetName);
            path = Path.GetFullPath(path);

            if (string.IsNullOrWhiteSpace(path))
            {
                Logger.Log(LogLevel.Warning, "TGZ package returning invalid asset path: Name={0}, Asset={1}, StorageDir={2}", _name, assetName, _storageDirectory);
            }

            return path;
        }

        public override string GetStorageDirectory()
        {
            return _storageDirectory;
        }

        public override string Name => _name;

        protected override bool UpdateInternal(bool fastCheck)
        {
            // The HTTP client comes from a shared factory keyed by the connection config for this
            // URL.
            var client = HttpClientFactory.GetOrCreate(Locales.Instance.FileSyncHttpConnection.GetHttpConfig(_url));

            HttpResponseMessage responseMessage;
            try
            {
                // The response status is not checked, so an error page reaches the decompressor
                // and fails there, which is reported as false.
                responseMessage = client.GetAsync(new Uri(_url)).Result;
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "[TGZ][{0}]: Failed to initialize file download", _name);
                Logger.Log(LogLevel.Error, e);
                if(e is AggregateException)
                {
                    // A .Result call wraps failures in AggregateException, so the inner exception
                    // holds the real cause.
                    Logger.Log(LogLevel.Error, (e as AggregateException).InnerException);
                }
                return false;
            }
            
            try
            {
                if (!Directory.Exists(_storageDirectory))
                {
                    Directory.CreateDirectory(_storageDirectory);
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "[TGZ][{0}]: Failed to create destination directory: {1}", _name, _storageDirectory);
                Logger.Log(LogLevel.Error, e);
                responseMessage.Dispose();
                return false;
            }
            
            try
            {
                // The archive is streamed: entries are extracted as they are decompressed, so a
                // failure partway leaves the files already written on disk.
                using (var decompressed_zip = new GZipStream(responseMessage.Content.ReadAsStreamAsync().Result, CompressionMode.Decompress))
                {
                    TarReader tar_reader = new TarReader(decompressed_zip);
                    while (tar_reader.MoveNext(false))
                    {
                        var file_name = tar_reader.FileInfo.FileName;
                        var destination_file_name = _storageDirectory + Path.DirectorySeparatorChar + file_name;
                        // Entries whose names resolve outside the storage directory, such as
                        // "../x", are skipped; their data is still read to keep the stream
                        // aligned.
                        if (!IsInsideStorageDirectory(destination_file_name))
                        {
                            Logger.Log(LogLevel.Warning, "[TGZ][{0}]: Skipping entry outside of the storage directory: {1}", _name, file_name);
                            tar_reader.Read(Stream.Null);
                            continue;
                        }
                        // A name ending in a separator, or a directory-type entry, is a directory.
                        // An empty name would throw here and end up in the catch below.
                        if (UsTarHeader.IsPathSeparator(file_name[file_name.Length - 1])
                            || tar_reader.FileInfo.EntryType == EntryType.Directory)
                        {
                            Logger.Log(LogLevel.Debug, "[TGZ][{0}]: Create directory {1}", _name, file_name);
                            Directory.CreateDirectory(destination_file_name);
                        }
                        else
                        {
                            var unpacked_filename = Path.GetFileName(destination_file_name);
                            Logger.Log(LogLevel.Debug, "[TGZ][{0}]: Extract file {1}", _name, unpacked_filename);

                            //Make sure directory on disk exists but if there isn't, create it
                            Directory.CreateDirectory(destination_file_name.Remove(destination_file_name.Length - unpacked_filename.Length));

                            using (FileStream destination_file = File.Create(destination_file_name))
                            {
                                tar_reader.Read(destination_file);
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "[TGZ][{0}]: Unexpected fatal exception while decompressing archive", _name);
                Logger.Log(LogLevel.Error, e);
                return false;
            }
            
            return true;
        }

        private bool IsInsideStorageDirectory(string path)
        {
            // A trailing separator is added to both paths, so "/data/pkg2" is not accepted as
            // being inside "/data/pkg".
            var base_dir = Path.GetFullPath(_storageDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full_path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full_path.StartsWith(base_dir, StringComparison.OrdinalIgnoreCase);
        }

        public override bool SupportsLiveUpdates => false;

        /// <summary>
        /// An archive carries no manifest: once extracted it counts as up to date and intact, and
        /// an empty or missing storage directory asks for the archive again.
        /// </summary>
        private bool IsExtracted => Directory.Exists(_storageDirectory) && Directory.EnumerateFileSystemEntries(_storageDirectory).Any();

        public override UpdateStatus GetUpdateStatus() => IsExtracted ? UpdateStatus.UpToDate : UpdateStatus.UpdateAvailable;

        public override IntegrityStatus GetIntegrityStatus(bool fastCheck = false) => IsExtracted ? IntegrityStatus.Valid : IntegrityStatus.Corrupted;

        protected override string GetCurrentFilename()
        {
            return null;
        }

        protected override string GetUpdateProgressionStatus()
        {
            return "Extracting...";
        }

        public override void Dispose()
        {

        }
    }
}
