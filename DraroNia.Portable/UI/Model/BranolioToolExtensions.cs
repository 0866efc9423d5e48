using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Server;
using Newtonsoft.Json.Linq;

namespace DraroNia.Portable.UI.Model
{
    public static class BranolioToolExtensions
    {
        private static Dictionary<string, Tuple<string, string>> models;

        /// <summary>
        /// The 884 models the server knows: key → (name shown, description). Fetched once; a
        /// failed fetch is tried again on the next call.
        /// </summary>
        public static async Task<Fallible<Dictionary<string, Tuple<string, string>>>> GetModelsCachedAsync(IApplication app)
        {
            if (models != null)
            {
                return models;
            }
            return (await "models".GetRoundtrip(app.Lang)).Select(json =>
            {
                var fetched = new Dictionary<string, Tuple<string, string>>();
                foreach (var p in JObject.Parse(json).Properties())
                {
                    fetched[p.Name] = Tuple.Create((string)p.Value["name"], (string)p.Value["description"]);
                }
                return models = fetched;
            });
        }
    }
}
