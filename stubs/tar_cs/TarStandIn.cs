// STAND-IN: not the tar_cs library, which is not served. The members TgzPackage calls, handing the
// reading of the archive on to SharpZipLib's tar reader.
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Tar;

namespace tar_cs
{
    public enum EntryType
    {
        File,
        Directory
    }

    public class UsTarHeader
    {
        public string FileName { get; internal set; }
        public EntryType EntryType { get; internal set; }

        public static bool IsPathSeparator(char ch) => ch == '/' || ch == '\\';
    }

    public class TarReader
    {
        private readonly TarInputStream _tar;

        public TarReader(Stream tarredData)
        {
            _tar = new TarInputStream(tarredData, Encoding.UTF8) { IsStreamOwner = false };
        }

        public UsTarHeader FileInfo { get; private set; }

        /// <summary>
        /// Moves to the next entry; the data of the current one is skipped if not read.
        /// </summary>
        public bool MoveNext(bool skipData)
        {
            var entry = _tar.GetNextEntry();
            if (entry == null)
                return false;
            FileInfo = new UsTarHeader { FileName = entry.Name, EntryType = entry.IsDirectory ? EntryType.Directory : EntryType.File };
            return true;
        }

        public void Read(Stream dataDestination) => _tar.CopyEntryContents(dataDestination);
    }
}
