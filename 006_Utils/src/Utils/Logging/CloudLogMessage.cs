using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Utils.Logging
{
    /// <summary>
    /// Stored as long; Failure is 0, so a zero value reads as Failure.
    /// </summary>
    internal enum ProcessExitStatus : long
    {
        Failure = 0,
        Success = 1,
        Unknown = 2,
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
