/*
 * Turns request objects into HttpRequestMessage instances. For GET, the object's fields become
 * query parameters; for POST, they become a URL-encoded form, a multipart form or a JSON body.
 * Query and form values come from reflection over public fields, while JSON goes through Json.NET
 * with shared, replaceable settings. BuildUriWithQuery merges new parameters into any query the
 * resource already has and keeps a relative resource relative, so the client's base address can
 * still resolve it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UriBuilder = System.UriBuilder;

namespace Belsavan.HttpLibrary
{
	public static class HttpRequestFactory
	{
		private static JsonSerializerSettings SerializerSettings = null;

		/// <summary>
		/// Created on first read when unset, and assigning null makes the next read rebuild it. The
		/// defaults use camelCase names, keep nulls, escape non-ASCII characters and throw on
		/// reference loops.
		/// </summary>
		public static JsonSerializerSettings JsonSerializationSettings
		{
			get
			{
				if (SerializerSettings == null)
				{
					SerializerSettings = new JsonSerializerSettings
					{
						NullValueHandling = NullValueHandling.Include,
						StringEscapeHandling = StringEscapeHandling.EscapeNonAscii,
						ContractResolver = new CamelCasePropertyNamesContractResolver(),
						DateFormatHandling = DateFormatHandling.IsoDateFormat,
						DefaultValueHandling = DefaultValueHandling.Include,
						ReferenceLoopHandling = ReferenceLoopHandling.Error
					};
				}
				return SerializerSettings;

			}
			set
			{
				SerializerSettings = value;
			}
		}

		public static HttpRequestMessage BuildGetRequest(Uri ressource, object flatObject)
        {
            return BuildGetRequest(ressource, AsDictionary(flatObject, 
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));
        }

		public static HttpRequestMessage BuildGetRequest(Uri ressource, IEnumerable<KeyValuePair<string, string>> parameters = null)
        {
            // Without parameters the resource is used unchanged, including any query it already
            // holds.
            var uri = parameters == null 
				? ressource 
				: BuildUriWithQuery(ressource, parameters);
			return new HttpRequestMessage(HttpMethod.Get, uri);
        }

        public static HttpRequestMessage BuildPostRequest(Uri ressource, HttpContent content)
		{
            return new HttpRequestMessage(HttpMethod.Post, ressource)
            {
				Content = content
            };
        }

        public static Uri BuildUriWithQuery(Uri ressource, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            Uri uri;
			const string baseUrl = "https://a.b";
			Uri dummyUri = null;
			// UriBuilder needs an absolute URI, so a relative resource is first resolved against a
			// fixed base. At the end it is made relative to that same base again.
			if(ressource.IsAbsoluteUri)
            {
                uri = ressource;
            }
			else
			{
				dummyUri = new Uri(baseUrl);
				uri = new Uri(dummyUri, ressource);
			}

			var queryparams = HttpUtility.ParseQueryString(uri.Query); 
			var builder = new UriBuilder(uri);

            foreach (var param in parameters)
            {
                queryparams.Add(param.Key, param.Value);
            }

            // ToString URL-encodes keys and values while joining them with '&'.
            builder.Query = queryparams.ToString();
			Uri resultUri;
			if(ressource.IsAbsoluteUri)
			{
				resultUri = builder.Uri;
			}
			else
			{
				resultUri = dummyUri.MakeRelativeUri(builder.Uri);
			}
            return resultUri;
        }

		public static HttpContent BuildContent(object obj, ContentType contentType)
		{
			switch (contentType)
			{
				case ContentType.UrlEncoded:
					return new FormUrlEncodedContent(AsDictionary(
						obj, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));

				case ContentType.Json:
					return new StringContent(
						JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None, JsonSerializationSettings),
						Encoding.UTF8, "application/json");

				case ContentType.Multipart:
					var form = new MultipartFormDataContent();
					var fields = AsDictionary(
						obj, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

					foreach (var kvp in fields)
					{
						// StringContent needs a non-null string, so null field values are sent as
						// the text "null".
						var content = new StringContent(kvp.Value ?? "null", Encoding.UTF8);
						form.Add(content, kvp.Key);
					}

					return form;
				default:
					// Reached only for a value outside the three named members.
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Applies to names in queries, URL-encoded forms and multipart forms, so a field UserId is
		/// sent as userId. JSON naming comes from the serializer settings instead.
		/// </summary>
		public static bool LowerCaseFirstLetterForUrlOrMultipart = true;

		public enum ContentType
		{
			UrlEncoded,
			Json,
            Multipart
		}

		/// <summary>
		/// Reads public instance fields declared on the runtime type itself; properties and
		/// inherited fields are ignored. Values are converted with the invariant culture, so
		/// numbers and dates read the same on every machine.
		/// </summary>
		private static IDictionary<string, string> AsDictionary(
			object source, BindingFlags bindingAttr = BindingFlags.Public | BindingFlags.Instance|BindingFlags.DeclaredOnly)
		{
			var dico = new Dictionary<string, string>();
			if (source == null)
				return dico;

			var fieldsInfo = source.GetType().GetFields(bindingAttr);


			foreach (var field in fieldsInfo)
			{
				var fieldName = field.Name;
				if(LowerCaseFirstLetterForUrlOrMultipart)
				{
					// Only the first character changes: "ID" becomes "iD", "X" becomes "x".
					fieldName = fieldName.Substring(0, 1).ToLowerInvariant() + (fieldName.Length > 1 ? fieldName.Substring(1) : "");
				}
				var value = field.GetValue(source);
				// Add throws if two fields end up with the same name, such as Name and name while
				// lowercasing is on.
				dico.Add(fieldName, value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
			}
			return dico;
		}
	}
}
