// STAND-IN for the DraroNia back end and the 884 update server, which cannot be had here: a small
// in-memory server on loopback that serves the routes the client calls, for trying the app and for
// the tests. Start it with: dotnet run --project stubs/DraroNiaServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.Create(args);

var users = new ConcurrentDictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
var sessions = new ConcurrentDictionary<string, string>();
var tokens = new ConcurrentDictionary<string, string>();
var requests = new ConcurrentDictionary<string, string>();
var nodeOptions = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
var requestId = 0;

string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

async Task<JsonObject> Body(HttpRequest request)
    => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync(), nodeOptions) as JsonObject ?? new JsonObject(nodeOptions);

// The profile as it is shown: no password, only whether there is one.
JsonObject Profile(JsonObject user)
{
    var profile = (JsonObject)user.DeepClone();
    profile.Remove("Password");
    profile["HasPassword"] = !string.IsNullOrEmpty((string)user["Password"]);
    return profile;
}

JsonObject Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out var email) && users.TryGetValue(email, out var user) ? user : null;
}

IResult StartSession(HttpContext context, string email, JsonObject user)
{
    var session = NewKey();
    sessions[session] = email;
    context.Response.Cookies.Append("session", session);
    return Results.Json(Profile(user));
}

app.MapPost("/auth/local/register", async (HttpContext context) =>
{
    var user = new JsonObject(nodeOptions);
    foreach (var p in await Body(context.Request))
    {
        user[p.Key] = p.Value?.DeepClone();
    }
    var email = (string)user["Email"];
    if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty((string)user["Password"]))
    {
        return Error(400, "E-mail and password are mandatory");
    }
    user.Remove("OldPassword");
    user.Remove("HasPassword");
    return users.TryAdd(email, user) ? StartSession(context, email, user) : Error(409, "This e-mail is already registered");
});

app.MapPost("/auth/local", async (HttpContext context) =>
{
    var body = await Body(context.Request);
    var email = (string)body["email"] ?? string.Empty;
    return users.TryGetValue(email, out var user) && (string)user["Password"] == (string)body["password"]
        ? StartSession(context, email, user)
        : Error(401, "Wrong e-mail or password");
});

app.MapPost("/auth/forgot-password", async (HttpContext context) =>
{
    var email = (string)(await Body(context.Request))["email"] ?? string.Empty;
    if (!users.ContainsKey(email))
    {
        return Error(404, "No user with this e-mail");
    }
    Console.WriteLine("Password reset link mailed to {0}", email);
    return Results.Json(new { });
});

app.MapGet("/users/token", (HttpContext context) =>
{
    if (!context.Request.Cookies.TryGetValue("session", out var session) || !sessions.TryGetValue(session, out var email))
    {
        return Error(401, "Not logged in");
    }
    var token = NewKey();
    tokens[token] = email;
    return Results.Json(new { token });
});

app.MapGet("/users/myprofile", (HttpRequest request) =>
    Bearer(request) is JsonObject user ? Results.Json(Profile(user)) : Error(401, "Invalid token"));

// Only the fields sent change, and an empty password leaves the password as it is; a new password
// needs the old one when the user gives it.
app.MapPost("/users/myprofile", async (HttpRequest request) =>
{
    if (Bearer(request) is not JsonObject user)
    {
        return Error(401, "Invalid token");
    }
    var body = await Body(request);
    if (body["OldPassword"] is JsonNode old && (string)old != (string)user["Password"])
    {
        return Error(400, "The old password is wrong");
    }
    foreach (var p in body.Where(p => p.Key != "OldPassword" && p.Key != "HasPassword" && p.Key != "Email"
                                      && !(p.Key == "Password" && string.IsNullOrEmpty((string)p.Value))).ToList())
    {
        user[p.Key] = p.Value?.DeepClone();
    }
    return Results.Json(Profile(user));
});

app.MapGet("/models", () => Results.Json(new Dictionary<string, object>
{
    ["884"] = new { name = "884", description = "884 cloning tool" },
    ["884-MINI"] = new { name = "884 Mini", description = "884 Mini cloning tool" },
}));

app.MapPost("/logs", async (HttpRequest request) =>
{
    Console.WriteLine("Log received: {0}", (await Body(request)).ToJsonString());
    return Results.Json(new { });
});

app.MapPost("/logs/exception", async (HttpRequest request) =>
{
    Console.WriteLine("Exception report received: {0}", (await Body(request)).ToJsonString());
    return Results.Json(new { });
});

// The tool's request file: BI<device>|<serial>||<epoch>|<country>.
app.MapPost("/download/new_request", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files.GetFile("file[file]");
    if (file == null)
    {
        return Results.BadRequest("No request file");
    }
    using var reader = new StreamReader(file.OpenReadStream());
    var id = Interlocked.Increment(ref requestId).ToString();
    requests[id] = await reader.ReadToEndAsync();
    Console.WriteLine("Update request {0}: {1}", id, requests[id]);
    return Results.Text(id);
});

// The update as a zip, or "<n>|<message>" for a request that is refused.
app.MapGet("/download/download/{id}", (string id) =>
{
    if (!requests.TryGetValue(id, out var content))
    {
        return Results.NotFound("Unknown request");
    }
    var match = Regex.Match(content, @"^BI(884|884-MINI)\|(\d{11})\|");
    if (!match.Success)
    {
        return Results.Text("2|Unknown device or serial number");
    }
    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
    using (var entry = new StreamWriter(archive.CreateEntry(match.Groups[1].Value + "_" + match.Groups[2].Value + ".upd").Open()))
    {
        entry.Write(content);
    }
    return Results.File(zip.ToArray(), "application/zip");
});

app.MapGet("/download/downloaded/{id}", (string id, string error_message) =>
{
    Console.WriteLine("Update request {0} downloaded{1}", id, error_message == null ? string.Empty : " with error: " + error_message);
    return Results.Text("OK");
});

app.Run();
