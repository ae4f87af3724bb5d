using System;
using System.Globalization;

namespace Utils
{
    /// <summary>
    /// Text forms of dates and sizes shared by the client, its programs and the server.
    /// </summary>
    public static class UnitsFormatter
    {
        /// <summary>
        /// Sortable, culture-free form, e.g. "2024-03-01 13:05:09".
        /// </summary>
        public static string FormatDateTime(DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Size in the largest binary unit that keeps the number at 1 or more, e.g. "1.5 MB".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return size.ToString(unit == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
