/*
 * Declares the typed answers that Run reads back from each endpoint, one sealed ResultBase
 * subclass per request class. Result types with no fields of their own carry only what ResultBase
 * provides. Enums marked with StringEnumConverter are read from the server's names, so members
 * must match those names.
 */
namespace PelraNo
{
    using Belsavan.HttpLibrary;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    public sealed class AnnounceClientResult : ResultBase
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum
        {
            /// <summary>
            /// The first member, so a Status missing from the answer keeps the default
            /// UnknownDevice.
            /// </summary>
            UnknownDevice,
            Ok
        }
        public StatusEnum Status;
        public string ServerUUID;
    }

    public sealed class BeginEventResult : ResultBase
    {
        public int DeviceEventId;
    }

    public sealed class EndEventResult : ResultBase
    {
    }

    public sealed class GetClientConfigResult : ResultBase
    {
        /// <summary>
        /// One entry per program. Components lists its parts, each with an InstallOrder.
        /// </summary>
        public sealed class Program
        {
            public sealed class Component
            {
                [JsonConverter(typeof(StringEnumConverter))]
                public enum TypeEnum
                {
                    /// <summary>
                    /// The member names are the wire strings, so only these three component types
                    /// can be read.
                    /// </summary>
                    zalteLor,
                    zalteLorBinary,
                    tgz,
                }
                public int Id;
                public int InstallOrder;
                public bool RestartProgramOnUpdate;
                public string Name;
                public string Url;
                public TypeEnum Type;
                public string ClientStoragePath;
            }
            public int Id;
            public bool Autostart;
            public bool RestartOnFailure;
            public string Name;
            public string Version;
            public string ExecutionTarget;
            public string WorkingDirectory;
            public string Arguments;
            public Utils.LicenceInfo LicenceInfo;
            public string ThumbnailUrl;
            /// <summary>
            /// An array, so a program may list any number of components, including none.
            /// </summary>
            public Program.Component[] Components;
            /// <summary>
            /// If false then the program is intended to be executed by Zaltelor and cannot be launched
            /// directly.
            /// </summary>
            public bool IsThirdParty;
        }
        public Utils.Logging.LogLevel LogLevel;
        public string LauncherSkin;
        public Program[] Programs;
        public bool Online;
        public bool ShowShutdownButton;
        public string ShutdownDeviceGroupHash;
    }

    public sealed class GetLicenceResult : ResultBase
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum
        {
            /// <summary>
            /// The first member, so a missing Status reads as UnknownDevice rather than Ok.
            /// </summary>
            UnknownDevice,
            UnknownLicencePool,
            NoLicence,
            HasExpired,
            Revoked,
            Ok
        }
        /// <summary>
        /// The licence comes back as a plain string next to Status; nothing here checks one against
        /// the other.
        /// </summary>
        public string Licence;
        public StatusEnum Status;
    }

    public sealed class LogMessageResult : ResultBase
    {
    }

    public sealed class NewStatisticsResult : ResultBase
    {
    }

    public sealed class NewTokenResult : ResultBase
    {
    }

    public sealed class PollClientResult : ResultBase
    {
        public sealed class Order
        {
            [JsonConverter(typeof(StringEnumConverter))]
            public enum KindEnum
            {
                /// <summary>
                /// Kind names are matched as written, including the lower-case getGlobalsCfg and
                /// setGlobalsCfg.
                /// </summary>
                RestartClient,
                RebootDevice,
                ShutdownDevice,
                getGlobalsCfg,
                setGlobalsCfg
            }
            /// <summary>
            /// An int, the same type as UpdateOrderStatusRequest.OrderId.
            /// </summary>
            public int Id;
            public KindEnum Kind;
            public string Data;
        }
        public Order[] Orders;
    }

    public sealed class ShutdownDeviceGroupResult : ResultBase
    {
    }

    public sealed class UpdateOrderStatusResult : ResultBase
    {
    }
}
