/*
 * Provides the HTTP calls used for updates: a GET that returns the response bytes and a multipart
 * file upload that returns the response text. Both build their address from the settable Scheme,
 * Server and Port plus a relative path, and log at most 200 characters of the reply.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using DraroNia.Portable.Server;

namespace DraroNia.PC.ToolUpdate
{
    public static class UpdateStateExtensions
    {
        /// <summary>
        /// The update archive is fetched over HTTPS, unless the app's settings name another scheme
        /// (the stand-in server on this computer serves plain HTTP).
        /// </summary>
        public static string Scheme { get; set; } = Uri.UriSchemeHttps;
        public static string Server { get; set; } = "updates.example";
        public static int Port { get; set; } = 443;

        private static string Url { get { return string.Format("{0}://{1}:{2}/", Scheme, Server, Port); } }

        public static async Task<Fallible<byte[]>> UpdateGetRoundtrip(this string url)
        {
            Logger.I(LogTag.Update, "Getting {0}", url);
            using(var request = new HttpRequestMessage(HttpMethod.Get, Url + url)) {
                request.Headers.AcceptLanguage.Clear();// Gotta make sure clutter is removed.
                // Accept-Language carries only the two-letter code of the default thread culture,
                // so the server can localise its reply, for example the error text parsed during
                // device update.
                request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(CultureInfo.DefaultThreadCurrentCulture.TwoLetterISOLanguageName));
                using(var result = await HttpClientExtensions.CreateClient().SendAsync(request).ConfigureAwait(true)) {
                    Logger.I(LogTag.Update, "Sent GET to {0}", url);

                    var returnval = await result.Content.ReadAsByteArrayAsync().ConfigureAwait(true);
                    var resultString = Encoding.UTF8.GetString(returnval);

                    Logger.I(LogTag.Update, "Got a result");
                    Logger.D(LogTag.Update, "Result: {0}", Cut(resultString).ToLiteralString());

                    // On a non-success status, the decoded body text is returned in place of the
                    // bytes and goes through the Fallible type's conversion from string.
                    return result.IsSuccessStatusCode ? returnval.Success() : resultString;
                }
            }
        }

        private static string Cut(string resultString)
        {
            // For example, a 500-character reply keeps its first 200 characters, and a shorter one
            // is kept whole.
            var end = resultString.Length > 200 ? 200 : resultString.Length;
            return resultString.Substring(0, end);
        }

        public static async Task<Fallible<string>> UploadFileRoundtrip(this string url, string filename)
        {
            // The multipart boundary is fixed. The file is sent as the form field "file[file]"
            // with its bare file name and an octet-stream content type.
            using(var content = new MultipartFormDataContent("----------------------------e02dceeab2a8")) {
                var fileContent = new ByteArrayContent(File.ReadAllBytes(filename));
                fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    FileName = Path.GetFileName(filename),
                    Name = "file[file]"
                };
                fileContent.Headers.ContentType =
                    MediaTypeHeaderValue.Parse("application/octet-stream");
                content.Add(fileContent);

                Logger.I(LogTag.Update, "Posting to {0}", url);
                // The entire file is read again as text just for the debug log.
                Logger.D(LogTag.Update, "Content: {0}", File.ReadAllText(filename));

                using(var result = await HttpClientExtensions.CreateClient().PostAsync(Url + url, content)) {
                    Logger.I(LogTag.Update, "Posted to {0}", url);

                    var returnval = await result.Content.ReadAsStringAsync();

                    Logger.I(LogTag.Update, "Got a result");
                    Logger.D(LogTag.Update, "Result: {0}", Cut(returnval).ToLiteralString());

                    // Unlike the GET helper, the reply text is returned in both the success and
                    // failure cases.
                    return result.IsSuccessStatusCode ? returnval.Success() : returnval.Failure();
                }
            }
        }
    }
}
