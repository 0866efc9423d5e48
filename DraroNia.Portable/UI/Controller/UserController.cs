/*
 * Loads the signed-in user's profile: the stored token is read and, only if present, sent with a
 * GET of users/myprofile whose JSON becomes a User.
 */
using System.Threading.Tasks;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using DraroNia.Portable.POD;
using DraroNia.Portable.Server;
using DraroNia.Portable.UI.Model;
using Newtonsoft.Json.Linq;

namespace DraroNia.Portable.UI.Controller
{
    public static class UserController
    {
        /// <summary>
        /// The profile of the user whose token is stored; with no token, a CredentialProblem.
        /// </summary>
        public static async Task<Fallible<User>> GetUserDataAsync(IApplication app)
        {
            var token = app.RetrieveToken();
            if (token.IsFailure)
            {
                // Keeps the token's error text but gives it the code CredentialProblem.
                return token.Case((error, code) => FallibleExtensions.Failure<User>(error, ErrorCode.CredentialProblem), _ => null);
            }
            // A token the server refuses fails here with the round trip's own code instead, such
            // as UNAUTHENTICATED_CLIENT.
            return await token.SelectMany(t => "users/myprofile".GetRoundtrip(app.Lang, default, t),
                (t, json) => JToken.Parse(json).FromJToken<User>());
        }
    }
}
