/*
 * Describes one synced file: the server URI it comes from, where it goes locally, its 128-bit MD5
 * held as two ulongs, its size, and a storage path built from that hash. GetState checks the
 * stored copy in steps of rising cost: existence, then length, then an optional full MD5 pass.
 * Equality and hashing use all five public fields. Serialize and Deserialize handle the fields in
 * the same fixed order, followed by a marker string, so any change to one must be made in the
 * other.
 */
using System;
using System.Globalization;
using System.IO;

namespace Belsavan.ZalteLor
{
    public class FileEntry : IEquatable<FileEntry>
    {
        public readonly string Uri; // public server uri which returns the file
        public readonly string LocalPath; // where synced file will be placed
        /// <summary>
        /// Element 0 holds the value of the first 16 hex digits of the MD5 string and element 1 the
        /// last 16; both constructors require exactly two elements.
        /// </summary>
        public readonly ulong[] Hash; // 128-bit hash as uint64[2], as return by Md5.ComputeHash()
        public readonly long Size; // file size

        // full path  of the file in the local storage
        internal readonly string _storageFullPath;
        /// <summary>
        /// Each read builds a new FileInfo, so Length reflects the file on disk at that moment.
        /// </summary>
        public FileInfo          StorageFileInfo { get { return new FileInfo(_storageFullPath); } }
        public bool              Exists          { get { return File.Exists(_storageFullPath);   } }

        /// <summary>
        /// Written after the fields; Deserialize throws if the string it reads back differs, which
        /// catches a stream that has lost its alignment.
        /// </summary>
        const string SERIALIZE_EOF = "EOF_FileEntry";

        /// <summary>
        /// Splits the 32 hex characters into two 16-character halves and parses each one. For
        /// example, "0123456789abcdef" followed by "fedcba9876543210" gives Hash[0] =
        /// 0x0123456789ABCDEF. A non-hex character makes ulong.Parse throw.
        /// </summary>
        static ulong[] ParseMd5(string md5)
        {
            if (md5.Length != 32)
                throw new Exception("Expected 32chars md5 hash");

            ulong[] outputHash = new ulong[2];
            for (int i = 0; i < 2; ++i)
            {
                var halfMd5 = md5.Substring(i * 16, 16);
                outputHash[i] = ulong.Parse(halfMd5, NumberStyles.HexNumber);
            }
            return outputHash;
        }

        /// <summary>
        /// The client is used only to find the storage directory. Size is not validated.
        /// </summary>
        public FileEntry(ZalteLorClient client, string uri, string localPath, ulong[] hash, long size)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (uri == null) throw new ArgumentNullException("uri");
            if (localPath == null) throw new ArgumentNullException("localPath");
            // Any length other than two throws the same exception as null.
            if (hash == null || hash.Length != 2) throw new ArgumentNullException("hash");

            Uri = uri;
            LocalPath = localPath;
            Hash = hash;
            Size = size;

            // compute the cache path from the file's hash
            string storageFilename = hash[0].ToString("x16") + hash[1].ToString("x16") + ".dat";
            // "x16" pads each half to its full 16 hex digits, so two hashes never join to the
            // same name.
            _storageFullPath = Path.Combine(client.LocalFileStorage.FullName, storageFilename);
        }

        /// <summary>
        /// Parses the hex string with ParseMd5 first, so a malformed hash fails before any field is
        /// set.
        /// </summary>
        public FileEntry(ZalteLorClient client, string uri, string localPath, string hash, long size)
            : this(client, uri, localPath, ParseMd5(hash), size) { }

        internal enum SyncState { Unknown, Missing, Corrupted, Valid };
        /// <summary>
        /// Returns Missing or Corrupted at the first failed check; with skipHashVerfication a
        /// matching length counts as Valid without reading the file. Unknown is never returned
        /// here.
        /// </summary>
        internal SyncState GetState(bool skipHashVerfication = false)
        {
            if (!Exists) return SyncState.Missing;

            if (StorageFileInfo.Length != Size) return SyncState.Corrupted;

            if (skipHashVerfication) return SyncState.Valid;

            // If there is a mismatch on hash then the file is corrupted.
            using (var fileStream = StorageFileInfo.OpenRead())
            {
                byte[] computedHashBuf = Md5.ComputeHash(fileStream);
                // BitConverter on a little-endian machine reads the first byte as the least
                // significant. Reversing each 8-byte half makes bytes 01 23 45 67 89 AB CD EF read
                // as 0x0123456789ABCDEF, the same value ParseMd5 gets from the hex text.
                if (BitConverter.IsLittleEndian)
                {
                    // Reverse bytes so the conversion match what computed server side
                    Array.Reverse(computedHashBuf, 0, 8);
                    Array.Reverse(computedHashBuf, 8, 8);
                }
                ulong computedHash0 = BitConverter.ToUInt64(computedHashBuf, 0);
                ulong computedHash1 = BitConverter.ToUInt64(computedHashBuf, 8);
                if (computedHash0 != Hash[0] || computedHash1 != Hash[1])
                    return SyncState.Corrupted;
            }
            return SyncState.Valid;
        }

        public bool Equals(FileEntry other)
        {
            // The strings are compared with the invariant culture, not ordinally.
            return string.Equals(Uri,       other.Uri,       StringComparison.InvariantCulture) &&
                   string.Equals(LocalPath, other.LocalPath, StringComparison.InvariantCulture) &&
                   Hash[0] == other.Hash[0] &&
                   Hash[1] == other.Hash[1] &&
                   Size == other.Size;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((FileEntry)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Uses the same invariant-culture comparer as Equals, so equal entries produce
                // equal hash codes; overflow in the 397 multiplications wraps because of
                // unchecked.
                int hashCode = StringComparer.InvariantCulture.GetHashCode(Uri);
                hashCode = (hashCode * 397) ^ StringComparer.InvariantCulture.GetHashCode(LocalPath);
                hashCode = (hashCode * 397) ^ (Hash != null ? (Hash[0].GetHashCode() * 397) ^ Hash[1].GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Size.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(FileEntry left, FileEntry right)
        {
            // The static object.Equals returns true for two nulls and false for one null, and
            // calls the Equals override only when both are non-null.
            return Equals(left, right);
        }

        public static bool operator !=(FileEntry left, FileEntry right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// BinaryWriter prefixes each string with its length, so the reader needs no separators
        /// between fields.
        /// </summary>
        public void Serialize(BinaryWriter stream)
        {
            stream.Write(Uri);
            stream.Write(LocalPath);
            stream.Write(Hash[0]);
            stream.Write(Hash[1]);
            stream.Write(Size);

            stream.Write(SERIALIZE_EOF);
        }

        /// <summary>
        /// Reads the fields in the order Serialize writes them. The storage path is computed again
        /// from the client that is passed in, not read from the stream.
        /// </summary>
        public static FileEntry Deserialize(BinaryReader stream, ZalteLorClient client)
        {
            string uri       = stream.ReadString();
            string localPath = stream.ReadString();
            ulong hash0      = stream.ReadUInt64();
            ulong hash1      = stream.ReadUInt64();
            long size        = stream.ReadInt64();

            string eof = stream.ReadString();
            if (eof != SERIALIZE_EOF)
                throw new Exception("Corrupted file entry");

            return new FileEntry(client, uri, localPath, new ulong[] { hash0, hash1 }, size);
        }
    }
}
