/*
 * Defines the request types for the client's server endpoints, one sealed class per endpoint
 * deriving from RequestBase with its matching result type. Each Send override only passes the
 * inherited Run a POST method, a content type and the endpoint name, and then awaits the typed
 * ApiAnswer. The public fields hold the data each request carries. All but
 * ShutdownDeviceGroupRequest use JSON. Nested enums marked with StringEnumConverter are written by
 * member name, so renaming a member changes what the server receives.
 */
namespace PelraNo
{
    using System.Net.Http;
    using Belsavan.HttpLibrary;

    public sealed class BeginEventRequest : RequestBase<BeginEventResult>
    {
        /// <summary>
        /// The endpoint name string is what selects the server action. BeginEventResult is the type
        /// the answer is read as.
        /// </summary>
        public async override System.Threading.Tasks.Task<ApiAnswer<BeginEventResult>> Send(HttpClientConfiguration config, System.Threading.CancellationToken cancelToken)
        {
            return await Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.Json, "beginEvent", cancelToken);
        }

        public string HardwareId;
        /// <summary>
        /// Nullable, so an event can be sent without a program.
        /// </summary>
        public int? ProgramId;

        /// <summary>
        /// Members are sent as their literal names, lower camel case included.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum TypeEnum
        {
            /// <summary>
            /// This is the first member, so a Type left unset defaults to invalid and is sent as
            /// "invalid".
            /// </summary>
            invalid,
            programRunning,
            clientRunning,
            clientUpdating,
            clientRestarting
        }
        public TypeEnum Type;
        public int SecondsSinceStart;
        public string DebugInfo;
    }

    public sealed class EndEventRequest : RequestBase<EndEventResult>
    {
        public async override System.Threading.Tasks.Task<ApiAnswer<EndEventResult>> Send(HttpClientConfiguration config, System.Threading.CancellationToken cancelToken)
        {
            return await Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.Json, "endEvent", cancelToken);
        }
        public string HardwareId;
        /// <summary>
        /// A plain int, the same type as BeginEventResult.DeviceEventId.
        /// </summary>
        public int DeviceEventId;
        /// <summary>
        /// Nullable, unlike SecondsSinceStart in BeginEventRequest.
        /// </summary>
        public int? SecondsSinceEnd;
        public string DebugInfo;

        /// <summary>
        /// True if the event was successful, false otherwise.
        /// </summary>
        public bool Result;
    }

    public sealed class GetClientConfigRequest : RequestBase<GetClientConfigResult>
    {
        public async override System.Threading.Tasks.Task<ApiAnswer<GetClientConfigResult>> Send(HttpClientConfiguration config, System.Threading.CancellationToken cancelToken)
        {
            return await Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.Json, "getClientConfig", cancelToken);
        }
        public string HardwareId;
    }

    public sealed class GetLicenceRequest : RequestBase<GetLicenceResult>
    {
        public async override System.Threading.Tasks.Task<ApiAnswer<GetLicenceResult>> Send(HttpClientConfiguration config, System.Threading.CancellationToken cancelToken)
        {
            return await Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.Json, "getLicence", cancelToken);
        }
        public string HardwareId;
        public int LicencePoolId;
    }

    public sealed class LogMessageRequest : RequestBase<LogMessageResult>
    {
        public async override System.Threading.Tasks.Task<ApiAnswer<LogMessageResult>> Send(HttpClientConfiguration config, System.Threading.CancellationToken cancelToken)
        {
            // Sent as JSON: form encoding would turn the Messages array into its type name, which
            // also applies to newStatistics; requestShutdownDeviceGroup is form encoded.
            return await Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.Json, "logMessage", cancelToken);
        }

        public string HardwareId;

        /// <summary>
        /// One log entry. Several are sent together in the Messages array of a single request.
        /// </summary>
        public sealed class Message
        {
            /// <summary>
            /// Level is written as its name, for example "Warning", not as a number.
            /// </summary>
            [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
            public enum LevelEnum
            {
                Error,
                Warning,
                Info,
                Debug,
            }
            /// <summary>
            /// Nullable here, whereas NewStatisticsRequest.Message.ProgramId is a plain int.
            /// </summary>
            public int? ProgramId;
            public LevelEnum Level;
            public string Content;
            /// <summary>
            /// Each entry carries both an elapsed-seconds count and a datetime string; nothing here
            /// derives one from the other.
            /// </summary>
            public int SecondsSinceEmission;
            public string EmissionDatetime;
        }
        public Message[] Messages;
    }

    public sealed class NewStatisticsRequest : RequestBase<NewStatisticsResult>
    {
        public async override System.Threading.Tasks.Task<ApiAnswer<NewStatisticsResult>> Send(HttpClientConfiguration config, System.Threading.CancellationToken cancelToken)
        {
            return await Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.Json, "newStatistics", cancelToken);
        }

        public string HardwareId;

        public sealed class Message
        {
            /// <summary>
            /// Not nullable. BatchUpload fills in -1 when a statistics entry has no program id.
            /// </summary>
            public int ProgramId;
            /// <summary>
            /// A string, copied as-is from the entry's EmissionDateTimeString; no formatting is
            /// done here.
            /// </summary>
            public string EmissionDatetime;
            public string Type;
            public string Content;
        }
        /// <summary>
        /// BatchUpload sizes this array to exactly one chunk per request.
        /// </summary>
        public Message[] Messages;
    }

    public sealed class NewTokenRequest : RequestBase<NewTokenResult>
    {
        public async override System.Threading.Tasks.Task<ApiAnswer<NewTokenResult>> Send(HttpClientConfiguration config, System.Threading.CancellationToken cancelToken)
        {
            return await Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.Json, "newToken", cancelToken);
        }
        public string HardwareId;
        public string AutoconfToken;
    }

    /// <summary>
    /// Keep-alive request, for client to tell the server it is still alive
    /// </summary>
    public sealed class PollClientRequest : RequestBase<PollClientResult>
    {
        public async override System.Threading.Tasks.Task<ApiAnswer<PollClientResult>> Send(HttpClientConfiguration config, System.Threading.CancellationToken cancelToken)
        {
            return await Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.Json, "pollClient", cancelToken);
        }
        public string HardwareId;
    }

    public sealed class ShutdownDeviceGroupRequest : RequestBase<ShutdownDeviceGroupResult>
    {
        public async override System.Threading.Tasks.Task<ApiAnswer<ShutdownDeviceGroupResult>> Send(HttpClientConfiguration config, System.Threading.CancellationToken cancelToken)
        {
            // The only form-encoded request. Its two fields are flat strings, so there is no array
            // for form encoding to flatten into a type name.
            return await Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.UrlEncoded, "requestShutdownDeviceGroup", cancelToken);
        }
        public string HardwareId;
        public string DeviceGroupHash;
    }

    public sealed class UpdateOrderStatusRequest : RequestBase<UpdateOrderStatusResult>
    {
        public async override System.Threading.Tasks.Task<ApiAnswer<UpdateOrderStatusResult>> Send(HttpClientConfiguration config, System.Threading.CancellationToken cancelToken)
        {
            return await Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.Json, "updateOrderStatus", cancelToken);
        }
        public string HardwareId;
        /// <summary>
        /// An int, the same type as PollClientResult.Order.Id.
        /// </summary>
        public int OrderId;
        /// <summary>
        /// Reports the order's outcome, with Message and Output as free text alongside it.
        /// </summary>
        public bool Success;
        public string Message;
        public string Output;
    }

    /// <summary>
    /// Tells the server this device is running, with what it is; the answer carries the server's
    /// id, which licence checks need.
    /// </summary>
    public sealed class AnnounceClientRequest : RequestBase<AnnounceClientResult>
    {
        /// <summary>
        /// Sends the device's hardware id, token and machine description, all as strings.
        /// </summary>
        public async override System.Threading.Tasks.Task<ApiAnswer<AnnounceClientResult>> Send(HttpClientConfiguration config, System.Threading.CancellationToken cancelToken)
        {
            return await Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.Json, "announceClient", cancelToken);
        }
        public string HardwareId;
        public string AutoconfToken;
        public string ClientVersion;
        public string MachineName;
        public string CpuInfo;
        public string RamInfo;
        public string GpuInfo;
        public string OsEdition;
        public string OsVersion;
        public string OsLanguage;
        public string OsTimezone;
        public string LoggedUser;
    }
}
