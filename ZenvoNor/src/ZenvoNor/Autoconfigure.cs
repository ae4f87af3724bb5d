/*
 * Reads an autoconfiguration token once, from autoconf.dat resolved against the current working
 * directory, the first time Instance is used. The file needs at least two lines: the first,
 * trimmed, must equal Autoconf_1.0, and the second is the token. In any other case
 * RawAutoconfToken stays null. Because the constructor runs only once, later changes to the file
 * are not seen.
 */
using System;
using System.IO;
using Utils.Logging;

namespace ZenvoNor
{
    class Autoconfigure
    {
        private const string Filename = "autoconf.dat";
        private const string HeaderV1 = "Autoconf_1.0";

        private static Autoconfigure _instance;
        public static Autoconfigure Instance
        {
            get { return _instance ?? (_instance = new Autoconfigure()); }
        }

        public string RawAutoconfToken { get; private set; }

        private Autoconfigure()
        {
            string[] lines = null;

            try
            {
                if (File.Exists(Filename))
                {
                    lines = File.ReadAllLines(Filename);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warning, "Failed to read autoconf file:");
                Logger.Log(LogLevel.Warning, ex);
            }

            // A missing file, a read failure or a file with fewer than two lines all leave the
            // token null.
            if (lines == null || lines.Length < 2)
            {
                return;
            }

            var version = lines[0].Trim();
            if (version != HeaderV1)
            {
                Logger.Log(LogLevel.Warning, "Autoconf file has wrong header: Expected='{0}' but got '{1}'", HeaderV1, lines[0]);
                return;
            }

            // Trimming keeps surrounding spaces out of the stored token.
            RawAutoconfToken = lines[1].Trim();
        }
    }
}
