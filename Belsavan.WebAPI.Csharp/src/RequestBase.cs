/*
 * Turns a request object into an HTTP call and maps the reply to an ApiAnswer. A derived request
 * implements Send by calling Run with its method, body format and path. Run serializes the
 * instance itself, sends it while holding the server's shared connection, decodes the reply using
 * the response charset, and reads it as an answer carrying TResult. Each exception is caught and
 * turned into a failed answer tagged with a RequestFailureReason, so Run returns instead of
 * throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Belsavan.HttpClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Belsavan.WebAPI.Csharp
{
    public abstract class RequestBase
    {
        protected enum HttpMethod
        {
            Get,
            Post
        }

        protected enum ContentType
        {
            UrlEncoded,
            Json
        }

        protected static readonly JsonSerializer JsonSerializer;

        /// <summary>
        /// Property names are written in camelCase, so a property Foo is sent as foo in JSON
        /// bodies.
        /// </summary>
        static RequestBase()
        {
            var settings = new JsonSerializerSettings();
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            JsonSerializer = JsonSerializer.CreateDefault(settings);
        }
    }

    public abstract class RequestBase<TResult> : RequestBase where TResult : ResultBase
    {
        public abstract ApiAnswer<TResult> Send(ApiServer server, int timeoutMs = 0);

        protected ApiAnswer<TResult> Run(ApiServer server, HttpMethod method, ContentType contentType, int timeoutMs, string uri)
        {
            var content = string.Empty;
            JToken token = null;

            try
            {
                // No separator is added between the server URL and the path.
                var fullUri = server.Url + uri;
                var request = new HttpRequest();

                request.Method = method == HttpMethod.Get ? HttpRequest.HttpMethod.Get : HttpRequest.HttpMethod.Post;
                request.RequestUrl = new Uri(fullUri);

                if (contentType == ContentType.UrlEncoded)
                {
                    var payload = Serializer.Serialize(this);
                    // For GET the encoded payload becomes the query string after a question mark;
                    // for POST it is sent as ASCII form content.
                    if (request.Method == HttpRequest.HttpMethod.Get)
                    {
                        request.RequestUrl = new Uri(fullUri + "?" + payload);
                    }
                    else
                    {
                        var data = Encoding.ASCII.GetBytes(payload);
                        request.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        request.SetContent(data, 0, data.Length);
                    }
                }
                else if (contentType == ContentType.Json)
                {
                    
                    using (var stream = new MemoryStream())
                    {
                        // The writer uses UTF-8 without a byte order mark and leaves the stream
                        // open, so disposing it flushes the JSON into a stream that is still read
                        // below.
                        using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
                        {
                            JsonSerializer.Serialize(writer, this);
                        }

                        request.Headers[HttpRequestHeader.ContentType] = "application/json";
                        // GetBuffer can return more bytes than were written, so the content is
                        // limited to stream.Length.
                        request.SetContent(stream.GetBuffer(), 0, (int)stream.Length);
                    }
                }
                else
                    throw new Exception("Unsupported content type: " + contentType);

                HttpResponse response;
                // The connection is held only for the round trip; leaving the using block releases
                // it even when GetResponse throws.
                using (var lockContext = server.GetConnectionContext())
                {
                    var connection = lockContext.Connection;
                    response = connection.GetResponse(request, timeoutMs);
                }

            
                var responseEncoding = Encoding.UTF8;    // utf-8 by default
                if (response.Headers.ContainsKey(HttpResponseHeader.ContentType))
                {
                    var contentTypeHeader = response.Headers[HttpResponseHeader.ContentType];
                    const string charsetIndicator = "charset=";
                    
                    // Example: for application/json; charset=utf-8, j moves past charset= and no
                    // space follows, so utf-8 is taken to the end; when a space follows, only the
                    // text before it is taken and uppercased. An unknown name makes GetEncoding
                    // throw, ending in the Unknown failure.
                    var j = contentTypeHeader.IndexOf(charsetIndicator, StringComparison.Ordinal);
                    if (j > -1)
                    {
                        j += charsetIndicator.Length;
                        var k = contentTypeHeader.IndexOf(" ", j, StringComparison.Ordinal);
                        var encoding = k != -1 ? contentTypeHeader.Substring(j, k - j).ToUpperInvariant() : contentTypeHeader.Substring(j);
                        responseEncoding = Encoding.GetEncoding(encoding, responseEncoding.EncoderFallback, responseEncoding.DecoderFallback);
                    }
                }

                 content = response.GetStringContent(responseEncoding);
                 // A reply that is not a JSON object leaves token null, so the next line throws
                 // and the generic catch reports it.
                 token = JsonConvert.DeserializeObject(content) as JObject;
                 var answer = token.ToObject<ApiAnswer<TResult>>();

                 answer.RawData = token["data"];
                 // These are cleared whatever the JSON contained, so they never carry values from
                 // the reply.
                 answer.FailureReason = null;
                 answer.SocketError = null;
                 return answer;
            }
            catch (TimeoutException)
            {
                return new ApiAnswer<TResult>
                {
                    Message = "Timeout",
                    Success = false,
                    Data = null,
                    RawData = token == null ? null : token["data"],
                    FailureReason = RequestFailureReason.Timeout,
                };
            }
            catch (JsonException ex)
            {
                // token is still null if the text was not valid JSON, and set if only the
                // conversion to the answer type failed; the raw text is added to the message
                // either way.
                return new ApiAnswer<TResult>
                {
                    Message = "JsonException while deserializing: " + ex.Message + "\nRaw content:\n" + content,
                    Success = false,
                    Data = null,
                    RawData = token == null ? null : token["data"],
                    FailureReason = RequestFailureReason.InvalidResponseFormat,
                };
            }
            catch (SocketException ex)
            {
                return new ApiAnswer<TResult>
                {
                    Message = "SocketException: " + ex.Message,
                    Success = false,
                    Data = null,
                    RawData = token == null ? null : token["data"],
                    FailureReason = RequestFailureReason.NetworkFailure,
                    SocketError = (SocketError)ex.ErrorCode,
                };
            }
            catch (Exception ex)
            {
                // Without a parsed token, the stack trace string goes into RawData instead of the
                // data field.
                return new ApiAnswer<TResult>
                {
                    Message = "Unknown exception: " + ex.GetType().Name + ": " + ex.Message,
                    Success = false,
                    Data = null,
                    RawData = token == null ? (JToken)ex.StackTrace : token["data"],
                    FailureReason = RequestFailureReason.Unknown
                };
            }
        }
    }

    /// <summary>
    /// Empty base that every TResult must derive from.
    /// </summary>
    public abstract class ResultBase
    {

    }
}
