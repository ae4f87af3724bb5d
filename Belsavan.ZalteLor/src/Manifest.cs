/*
 * Holds a protocol version and a set of FileEntry objects keyed by their local path. Instances are
 * built either from a server manifest or from entries read back by Deserialize. The binary form is
 * the version, an entry count, each entry in its own format, and a closing marker. Equality
 * compares the version and the entries matched by key.
 */
using Belsavan.ZalteLor.ServerDataExchange;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belsavan.ZalteLor
{
    public class Manifest
    {
        public readonly string ProtocolVersion;
        /// <summary>
        /// Keyed by FileEntry.LocalPath, so each local path appears at most once.
        /// </summary>
        public readonly Dictionary<string, FileEntry> Files;

        const string SERIALIZE_EOF = "EOF_Manifest";

        /// <summary>
        /// Each raw file's hash string goes through the FileEntry overload that parses hex.
        /// </summary>
        public Manifest(ZalteLorClient client, ServerManifest rawManifest)
            : this(
                rawManifest.Data.ZalteLorVersion,
                rawManifest.Data.Files.Select(raw => new FileEntry(client, raw.Uri, raw.RelativePath, raw.Hash, raw.FileSize)).ToArray()
            ) { }

        public Manifest(string protocolVersion, FileEntry[] files)
        {
            if (protocolVersion == null)
                throw new ArgumentNullException("protocolVersion");
            if (files == null)
                throw new ArgumentNullException("files");

            ProtocolVersion = protocolVersion;
            Files = new Dictionary<string, FileEntry>();
            foreach (var f in files)
            {
                // Assigning through the indexer lets a later entry with the same LocalPath replace
                // an earlier one. Two entries for "a.txt" leave one, the second, so Count can be
                // smaller than files.Length.
                Files[f.LocalPath] = f;
            }
        }

        public void Serialize(BinaryWriter stream)
        {
            stream.Write(ProtocolVersion);

            // The count is taken after duplicates are removed, so it matches the number of entries
            // written below.
            stream.Write(Files.Count);
            foreach (var file in Files.Values)
            {
                file.Serialize(stream);
            }

            stream.Write(SERIALIZE_EOF);
        }

        public static Manifest Deserialize(BinaryReader stream, ZalteLorClient client)
        {
            string protocolVersion = stream.ReadString();

            // The Int32 written by Serialize sets how many entries are read before the marker.
            FileEntry[] files = new FileEntry[stream.ReadInt32()];
            for (int i = 0; i < files.Length; ++i)
            {
                files[i] = FileEntry.Deserialize(stream, client);
            }

            string eof = stream.ReadString();
            if (eof != SERIALIZE_EOF)
                throw new Exception("Corrupted manifest");

            return new Manifest(protocolVersion, files);
        }

        // equality

        public bool Equals(Manifest other)
        {
            // Equal counts plus every key of this manifest being found in the other mean both hold
            // the same set of keys.
            if (!string.Equals  (ProtocolVersion, other.ProtocolVersion, StringComparison.InvariantCulture) ||
                Files.Count != other.Files.Count)
                return false;

            // Files.Keys is an enumeration of keys present in the dictionary.
            // Files[] is the syntax for lookup so this check is accessing the value of the key itself.
            foreach (var localPath in Files.Keys)
            {
                // The != here is FileEntry's operator, so entries are compared by value.
                if (!other.Files.ContainsKey(localPath) || Files[localPath] != other.Files[localPath])
                    return false;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((Manifest)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Only the version and the count are hashed. Equal manifests share both, so this
                // stays consistent with Equals.
                return ((ProtocolVersion != null ? StringComparer.InvariantCulture.GetHashCode(ProtocolVersion) : 0) * 397) ^ (Files != null ? Files.Count.GetHashCode() : 0);
            }
        }

        public static bool operator ==(Manifest left, Manifest right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Manifest left, Manifest right)
        {
            return !Equals(left, right);
        }
    }
}
