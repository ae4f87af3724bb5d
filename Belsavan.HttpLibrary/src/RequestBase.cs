/*
 * Base for typed API calls: a subclass implements Send by choosing a verb, content type and
 * relative path for Run. The request object's public fields become the query string or the body.
 * Run gets the shared client for the configuration, sends the request, checks the status, reads
 * the body as a JSON object and maps it onto ApiAnswer. Every caught failure becomes an
 * unsuccessful ApiAnswer whose FailureReason separates cancellation, timeout, network failure,
 * HTTP status, bad JSON and anything else.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belsavan.HttpLibrary
{
	public abstract class RequestBase
	{
		protected RequestBase()
		{
		}
	}

	/// <summary>
	/// TResult is the type the response's data value is converted into.
	/// </summary>
	public abstract class RequestBase<TResult> : RequestBase where TResult: ResultBase
    {
		public abstract Task<ApiAnswer<TResult>> Send(HttpClientConfiguration config, CancellationToken cancelToken);

		protected async Task<ApiAnswer<TResult>> Run(
			HttpClientConfiguration config, HttpMethod method,
			HttpRequestFactory.ContentType contentType,
			string resource, CancellationToken cancelToken = default)
        {
            JObject rawJson = null;
            string strData = null;
            HttpStatusCode? statusCode = null;
            try
            {
				HttpClient httpClient = HttpClientFactory.GetOrCreate(config);

				HttpRequestMessage request;
				 if (method == HttpMethod.Get)
                {
					// Passing this makes the subclass's public fields the query parameters; the
					// path must be relative, and the client's base address resolves it.
					request = HttpRequestFactory.BuildGetRequest(new Uri(resource, UriKind.Relative), this);
				}
				else if (method == HttpMethod.Post)
				{
					var content = HttpRequestFactory.BuildContent(this, contentType);
					request = HttpRequestFactory.BuildPostRequest(new Uri(resource, UriKind.Relative), content);
				}
				else
				{
					throw new NotImplementedException("Not implemented for http verb " + method.Method);
				}
				request.Headers.Accept
						.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            
				// Will throw on HTTP error
				string redirectedUri = null;
				using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancelToken).ConfigureAwait(false))
				{
					// Recorded before the status check so the HttpRequestException handler can
					// tell an error status from a connection failure.
					statusCode = response.StatusCode;
					response.EnsureSuccessStatusCode(); // convert response.IsSuccessStatusCode on Exception
					// check if redirect happened
					var uriPrefix = request.RequestUri.GetLeftPart(UriPartial.Authority);
					// Compares the authority of the request's URI after sending with that of the
					// configured base address; any difference is reported through Message.
					if (uriPrefix != config.BaseAddress.GetLeftPart(UriPartial.Authority))
					{
						redirectedUri = uriPrefix;
					}
					strData = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				}

				request.Dispose();

				// A body that is valid JSON but not an object gives null here.
				rawJson = JsonConvert.DeserializeObject(strData) as JObject;
                // Json.NET matches body members to ApiAnswer's public fields by name, ignoring
                // case, so success, message and data fill Success, Message and Data.
                var result = rawJson.ToObject<ApiAnswer<TResult>>();

                // RawData keeps the untyped data token, including members that TResult does not
                // model.
                result.RawData = rawJson["data"];

				if(!string.IsNullOrEmpty(redirectedUri))
				{
					result.Message = redirectedUri;
				}

                return result;
            }
            catch (TaskCanceledException e)
            {
				// HttpClient also reports its own timeout as a cancellation, so the caller's token
				// decides between Cancelled and Timeout.
				return ApiAnswer<TResult>.BuildFailureAnswer(cancelToken.IsCancellationRequested ? RequestFailureReason.Cancelled : RequestFailureReason.Timeout
						, e.GetType() + " : " + e.Message, rawJson?["data"]);
            }
            catch (WebException e)
            {
				var answer = ApiAnswer<TResult>.BuildFailureAnswer(RequestFailureReason.NetworkFailure, e.GetType() + " : " + e.Message, rawJson?["data"]);
				answer.WebExceptionStatus = e.Status;
				return answer;
			}
            catch (HttpRequestException ex)
            {
                // A recorded status means the server answered with a non-success code; without
                // one, the request failed before any response arrived.
                if (statusCode != null)
                {
					var answer = ApiAnswer<TResult>.BuildFailureAnswer(RequestFailureReason.HttpFailure, 
						ex.GetType() + " : " + ex.Message, rawJson?["data"]);
					answer.HttpStatusCode = statusCode;
					return answer;
				}
                else
				{
					var answer = ApiAnswer<TResult>.BuildFailureAnswer(RequestFailureReason.NetworkFailure, ex.GetType() + " : " + ex.Message, rawJson?["data"]);
					// The inner exception holds the lower-level cause, so its socket status and
					// message are added to the answer.
					if (ex.InnerException is WebException webException)
					{
						answer.WebExceptionStatus = webException.Status;
					}

					if (ex.InnerException != null)
					{
						answer.Message += string.Format(" ({0} : {1})", ex.InnerException.GetType().Name, ex.InnerException.Message);
					}
					return answer;
				}
			}
			catch (JsonException e)
            {
                // The raw body is put into the message to show what could not be read.
                var ex = "JsonException while deserializing: " + e.Message +"\nRaw content:\n" + strData;
				return ApiAnswer<TResult>.BuildFailureAnswer(RequestFailureReason.InvalidResponseFormat, ex, rawJson?["data"]);
            }
            catch (Exception e)
            {
                var ex = "Unknown exception: " + e.GetType().Name + ": " + e.Message;
                // When no JSON was parsed, the stack trace is stored in RawData as a string token.
                var data = rawJson == null ? (JToken) e.StackTrace : rawJson["data"];
				return ApiAnswer<TResult>.BuildFailureAnswer(RequestFailureReason.Unknown, ex, data);
            }
        }
    }
}
