using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Utils.Logging
{
    /// <summary>
    /// How a managed process ended. Stored as long; Failed is 0, so a zero value reads as Failed.
    /// </summary>
    public enum ProcessExitStatus : long
    {
        Failed = 0,
        NormalExit = 1,
        NormalUpdate = 2,
        Unhandled = 3,
    }

    public enum LogLevel
    {
        Error = 0,
        Warning = 1,
        Info = 2,
        Debug = 3
    }
}

namespace Utils
{
    /// <summary>
    /// Serialised to JSON by name, so renaming a member changes the output.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum LicenceStatusEnum
    {
        Undefined,
        NoLicence,
        NoLicencePool,
        LicenceRevoked,
        LicenceExpired,
        Temporary,
        Ok
    }
}

namespace Utils.Logging
{
    /// <summary>
    /// One log line: its level, text, emission time, the program that sent it (null for the
    /// client itself) and whether it is meant for the server as well as the local views.
    /// </summary>
    public class CloudLogMessage
    {
        public readonly LogLevel LogLevel;
        public readonly string Content;
        public readonly DateTime EmissionDatetime;
        public readonly int? ProgramId;
        public readonly bool LogToServer;

        public CloudLogMessage(LogLevel level, string content, DateTime emissionDatetime, int? programId = null, bool logToServer = true)
        {
            LogLevel = level;
            Content = content ?? string.Empty;
            EmissionDatetime = emissionDatetime;
            ProgramId = programId;
            LogToServer = logToServer;
        }

        public CloudLogMessage(LogLevel level, string content, DateTime emissionDatetime, bool logToServer)
            : this(level, content, emissionDatetime, null, logToServer)
        {
        }

        /// <summary>
        /// Same level, same program and the same text once its digits are set aside, so lines that
        /// differ only by a counter or a time count as repeats.
        /// </summary>
        public bool IsSimilarTo(CloudLogMessage other)
        {
            return other != null && other.LogLevel == LogLevel && other.ProgramId == ProgramId
                && WithoutDigits(other.Content) == WithoutDigits(Content);
        }

        private static string WithoutDigits(string text)
        {
            return new string(text.Where(c => !char.IsDigit(c)).ToArray());
        }
    }
}
