/*
 * Carries the outcome of one HTTP call: success flag, message, typed payload and the raw JSON
 * payload, plus the failure stage and the HTTP or socket status when known.
 */
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belsavan.HttpLibrary
{
	public sealed class ApiAnswer<TData>
	{
		public bool Success;
		public string Message;
		public TData Data;
		public RequestFailureReason? FailureReason;
		public HttpStatusCode? HttpStatusCode;
		public WebExceptionStatus? WebExceptionStatus;
		public JToken RawData;

		/// <summary>
		/// Builds an unsuccessful answer with default Data; both status fields stay null for the
		/// caller to fill in.
		/// </summary>
		internal static ApiAnswer<TData> BuildFailureAnswer(RequestFailureReason reason, string errorMessage,
            JToken rawData = null)
        {
            ApiAnswer<TData> answerError  = new ApiAnswer<TData> { Success = false };
            answerError.Data        = default;
            answerError.RawData     = rawData;
            answerError.Message     = errorMessage;
            answerError.FailureReason = reason;
            return answerError;
        }
    }
}
