using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Utils.Statistics
{
    /// <summary>
    /// One statistics entry of a program: its type, its data and when it was made.
    /// </summary>
    public class CloudStatisticsMessage
    {
        public string Type;
        public string Content;
        public string EmissionDateTimeString;
        public int? ProgramId;

        public CloudStatisticsMessage(string type, string content, string emissionDateTimeString, int? programId)
        {
            Type = type;
            Content = content;
            EmissionDateTimeString = emissionDateTimeString;
            ProgramId = programId;
        }
    }

    /// <summary>
    /// Entries waiting for upload. Entries whose upload failed are kept in a file, one JSON entry
    /// a line, so they survive a restart; TakePendingEntries hands out both and forgets them.
    /// </summary>
    public class Statistics
    {
        public static Statistics Instance { get; } = new Statistics();

        private readonly List<CloudStatisticsMessage> _entries = new List<CloudStatisticsMessage>();

        /// <summary>
        /// File of the entries kept after a failed upload; "statistics.pending" in the local data
        /// storage folder unless set.
        /// </summary>
        public string StoragePath;

        private string StorageFile => StoragePath ?? Path.Combine(Locales.Instance.LocalDataStoragePath, "statistics.pending");

        public void AddEntry(CloudStatisticsMessage entry)
        {
            lock (_entries)
                _entries.Add(entry);
        }

        public void StoreEntriesLocally(IEnumerable<CloudStatisticsMessage> entries)
        {
            lock (_entries)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StorageFile)));
                File.AppendAllLines(StorageFile, entries.Select(e => JsonConvert.SerializeObject(e)));
            }
        }

        public CloudStatisticsMessage[] TakePendingEntries()
        {
            lock (_entries)
            {
                var pending = new List<CloudStatisticsMessage>();
                if (File.Exists(StorageFile))
                {
                    pending.AddRange(File.ReadAllLines(StorageFile).Where(l => l.Length > 0)
                        .Select(JsonConvert.DeserializeObject<CloudStatisticsMessage>));
                    File.Delete(StorageFile);
                }
                pending.AddRange(_entries);
                _entries.Clear();
                return pending.ToArray();
            }
        }
    }
}
