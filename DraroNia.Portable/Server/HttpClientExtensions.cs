using System;
using System.Net;
using System.Net.Http;

namespace DraroNia.Portable.Server
{
    /// <summary>
    /// Every HTTP client of the program shares one handler, and so one cookie container (the
    /// server's session cookie). The server's address is set by the program at its start.
    /// </summary>
    public static class HttpClientExtensions
    {
        private static HttpClientHandler handler = NewHandler();

        public static Uri BaseAddress { get; set; }

        public static string UserAgent { get; set; }

        public static HttpClient CreateClient()
        {
            var client = new HttpClient(handler, false) { BaseAddress = BaseAddress };
            if (!string.IsNullOrEmpty(UserAgent))
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
            }
            return client;
        }

        /// <summary>
        /// Forgets the session: later clients start with no cookies.
        /// </summary>
        public static void ClearCookies()
        {
            handler = NewHandler();
        }

        private static HttpClientHandler NewHandler()
            => new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true };
    }
}
