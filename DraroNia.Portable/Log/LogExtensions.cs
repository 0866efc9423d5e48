using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.POD;
using DraroNia.Portable.Server;
using Newtonsoft.Json.Linq;

namespace DraroNia.Portable.Log
{
    public static class LogExtensions
    {
        /// <summary>
        /// Logs the exception that the extractor finds in e, then reports it to the server with the
        /// light log lines and the request data.
        /// </summary>
        public static async Task HandleException<T>(LogTag tag, T e, Func<T, Exception> extractor, Func<List<string>> logLines, RequestData requestData) where T : class
        {
            var exception = extractor(e);
            // Not resumed on the caller's thread: an unhandled exception blocks it while this runs.
            await Logger.E(tag, exception).ConfigureAwait(false);
            var body = new JObject
            {
                { "request", requestData.ToJObject() },
                { "exception", exception?.ToString() },
                { "log", new JArray(logLines()) },
            };
            (await "logs/exception".PostJSONRoundtrip(body, requestData?.Lang).ConfigureAwait(false))
                .CaseAction((error, code) => Logger.D(LogTag.Exception, "Exception report not sent: {0}", error), _ => { });
        }

        /// <summary>
        /// Posts the light log lines, with the user's and the tool's data, under the given command.
        /// </summary>
        public static async Task SendLog(string token, string cmd, Func<List<string>> logLines, RequestData userData, ToolData toolData)
        {
            var body = new JObject
            {
                { "cmd", cmd },
                { "request", userData.ToJObject() },
                { "tool", toolData.ToJObject() },
                { "log", new JArray(logLines()) },
            };
            (await "logs".PostJSONRoundtrip(body, userData?.Lang, default, token))
                .CaseAction((error, code) => Logger.E(LogTag.Server, code ?? ErrorCode.Unknown, "Log not sent: {0}", error), _ => Logger.I(LogTag.Server, "Log sent"));
        }

        /// <summary>
        /// Breaks lines longer than width into lines of that width.
        /// </summary>
        public static string LogWordWrap(this string text, int width)
        {
            var sb = new StringBuilder();
            foreach (var line in (text ?? string.Empty).Split('\n'))
            {
                for (var i = 0; i < line.Length || i == 0; i += width)
                {
                    if (sb.Length > 0) sb.AppendLine();
                    sb.Append(line.Substring(i, Math.Min(width, line.Length - i)));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A value written as a JSON literal, so strings show their quotes and control characters.
        /// </summary>
        public static string ToLiteralString<T>(this T value) => Newtonsoft.Json.JsonConvert.SerializeObject(value);

        public static string ToStringEnum<T>(this T? value) where T : struct => value.HasValue ? value.Value.ToString() : "none";
    }
}
