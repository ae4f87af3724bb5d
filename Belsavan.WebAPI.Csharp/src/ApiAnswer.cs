using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Belsavan.WebAPI.Csharp
{
    /// <summary>
    /// Typed reply of one request; on failure FailureReason says why and Data is left null.
    /// </summary>
    public sealed class ApiAnswer<TData>
    {
        public bool Success;
        public string Message;
        public TData Data;                  // the success answer content
        public RequestFailureReason? FailureReason;
        public SocketError? SocketError;
        public JToken RawData;              // the raw 'data' content, usefull to access server error informations
    }
}
