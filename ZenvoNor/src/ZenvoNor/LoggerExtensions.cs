/*
 * Formats an ApiAnswer as a multi-line message, one "ApiAnswer<TypeName>::Field" line per field,
 * and fires it as a CloudLogMessage. logToServer is passed through, and LogLocalOnly sets it to
 * false.
 */
using Belsavan.HttpLibrary;
using ZenvoNor;
using System.Text;
using Utils.Logging;

/*
	This file contains project specific extensions on HTTPLibrary and Utils Logging types
*/

namespace ZenvoNor
{
	static class LoggerExtensions
	{
		public static void Log<T>(LogLevel level, ApiAnswer<T> answer, bool logToServer = true)
		{
			StringBuilder sb = new StringBuilder();
			// The header uses the short type name, for example ApiAnswer<GetLicenceResult>.
			string longHeader = "ApiAnswer<" + typeof(T).Name + ">";
			sb.AppendLine(longHeader + "::Success : " + answer.Success.ToString());
			// Nullable fields appear only when set, and a null Message or RawData prints as
			// <NULL>.
			if(answer.FailureReason.HasValue)
				sb.AppendLine(longHeader + "::FailureReason : " + answer.FailureReason.Value.ToString());
			if(answer.WebExceptionStatus.HasValue)
				sb.AppendLine(longHeader + "::WebException : " + answer.WebExceptionStatus.ToString());
			if(answer.HttpStatusCode.HasValue)
				sb.AppendLine(longHeader + "::Http status code : " + answer.HttpStatusCode.ToString());
			sb.AppendLine(longHeader + "::Message: " + (answer.Message ?? "<NULL>"));
			sb.AppendLine(longHeader + "::RawData: " + (answer.RawData ?? "<NULL>"));

			Logger.FireLogMessage(new CloudLogMessage(level, sb.ToString(), System.DateTime.Now, logToServer));
		}

		public static void LogLocalOnly<T>(LogLevel level, ApiAnswer<T> answer)
		{
			Log(level, answer, logToServer: false);
		}
	}
}
