/*
 * Sends requests to the server and turns each answer into a Fallible result. PostJSONRoundtrip and
 * GetRoundtrip build the request with NewRequest and hand it to SendAsync. SendAsync uses a fresh
 * client over the shared handler and maps HTTP status, network errors and time-outs to error
 * codes; PostJSONRoundtrip then parses the text as JSON. TryGetToken reads the token out of an
 * answer's text.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraroNia.Portable.Server
{
    public static class HttpClientJSONExtensions
    {
        /// <summary>
        /// Posts the body as JSON and gives back the JSON answer. With dropEmpty, properties that
        /// are null or empty are left out, so a field that was not filled in is not changed.
        /// </summary>
        public static async Task<Fallible<JToken>> PostJSONRoundtrip(this string url, JObject body, string lang,
            CancellationToken cancel = default, string token = null, bool dropEmpty = false)
        {
            if (dropEmpty)
            {
                // The filtered properties go into a new object that replaces the local reference.
                // Only null values and empty strings are dropped; zero, false and empty arrays are
                // still sent.
                body = new JObject(body.Properties().Where(p => !IsEmpty(p.Value)));
            }

            using (var request = NewRequest(HttpMethod.Post, url, lang, token))
            {
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                // An empty or blank answer becomes a JSON null token instead of being parsed.
                return (await SendAsync(request, cancel).ConfigureAwait(false)).Select(text => string.IsNullOrWhiteSpace(text) ? JValue.CreateNull() : JToken.Parse(text));
            }
        }

        public static async Task<Fallible<string>> GetRoundtrip(this string url, string lang,
            CancellationToken cancel = default, string token = null)
        {
            using (var request = NewRequest(HttpMethod.Get, url, lang, token))
            {
                return await SendAsync(request, cancel).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The token in an answer of the form { "token": "..." }.
        /// </summary>
        public static Fallible<string> TryGetToken(this string json)
        {
            try
            {
                var token = (string)JObject.Parse(json)["token"];
                // For example, {"token":""} or an answer with no token property gives this
                // failure. Text that is not a JSON object fails too, caught below.
                return string.IsNullOrWhiteSpace(token) ? FallibleExtensions.Failure<string>("No token in the answer", ErrorCode.CredentialProblem) : token.Success();
            }
            catch (JsonException e)
            {
                return FallibleExtensions.Failure<string>(e.Message, ErrorCode.CredentialProblem);
            }
        }

        private static bool IsEmpty(JToken value)
            => value.Type == JTokenType.Null || (value.Type == JTokenType.String && string.IsNullOrEmpty((string)value));

        private static HttpRequestMessage NewRequest(HttpMethod method, string url, string lang, string token)
        {
            var request = new HttpRequestMessage(method, url);
            if (!string.IsNullOrEmpty(lang))
            {
                request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(lang));
            }
            // An empty token still adds the header; only null leaves it out.
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return request;
        }

        /// <summary>
        /// The answer's text. A failure gives the answer's message with a code: 401 is
        /// UNAUTHENTICATED_CLIENT, another refusal FunctionArgRejected, no answer IOError.
        /// </summary>
        private static async Task<Fallible<string>> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Logger.I(LogTag.Server, "{0} {1}", request.Method, request.RequestUri);
            try
            {
                // Each request gets its own client, but the client shares the handler, and so the
                // cookies, with all the others.
                using (var client = HttpClientExtensions.CreateClient())
                using (var response = await client.SendAsync(request, cancel).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        return text.Success();
                    }
                    // A 500 answer with body {"message":"x"} fails with "x". With no readable
                    // message, the status's reason phrase is used.
                    var message = ErrorMessage(text) ?? response.ReasonPhrase;
                    return response.StatusCode == HttpStatusCode.Unauthorized
                        ? FallibleExtensions.Failure<string>(message, ErrorCode.UNAUTHENTICATED_CLIENT)
                        : FallibleExtensions.Failure<string>(message, ErrorCode.FunctionArgRejected);
                }
            }
            catch (HttpRequestException e)
            {
                // Connection failures come out as IOError. A cancellation asked for by the caller
                // is not caught and reaches the caller as an exception.
                return FallibleExtensions.Failure<string>(e.InnerException?.Message ?? e.Message, ErrorCode.IOError);
            }
            catch (TaskCanceledException e) when (!cancel.IsCancellationRequested)
            {
                // The client's time-out: no answer came.
                return FallibleExtensions.Failure<string>(e.Message, ErrorCode.IOError);
            }
        }

        private static string ErrorMessage(string text)
        {
            try
            {
                // A JSON answer without a message property gives null, so the reason phrase is
                // used.
                return (string)JObject.Parse(text)["message"];
            }
            catch (JsonException)
            {
                // Text that is not JSON is shown as it is, unless it is blank.
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
        }
    }
}
