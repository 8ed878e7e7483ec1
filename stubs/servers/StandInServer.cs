// Stand-in for AllToJPG's three servers, on this machine only. Run with the .NET SDK:
//   dotnet run stubs/servers/StandInServer.cs -- [--port 8787] [--feedback-log feedback.log]
//       [--release VERSION INSTALLER HTTPS-URL]
// and point the program at it with ALLTOJPG_FEEDBACK_URL, ALLTOJPG_LICENSE_URL and
// ALLTOJPG_UPDATE_URL (README).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = 8787;
var feedbackLog = Path.GetFullPath("feedback.log");
JsonObject? release = null;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--feedback-log": feedbackLog = Path.GetFullPath(args[++i]); break;
        case "--release":
            // The manifest UpdateManifest.Parse reads: the installer's SHA-256 is computed here.
            var version = args[++i];
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(args[++i]))).ToLowerInvariant();
            release = new JsonObject { ["version"] = version, ["url"] = args[++i], ["sha256"] = hash, ["notes"] = "Served by the stand-in." };
            break;
        default: Console.Error.WriteLine("Unknown argument " + args[i]); return 2;
    }
}

var listener = new HttpListener();
var root = $"http://127.0.0.1:{port}/";
listener.Prefixes.Add(root);
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Feedback: {root}feedback (kept in {feedbackLog})");
Console.WriteLine($"License proxy: {root}licenses (refuses every key)");
Console.WriteLine($"Updates: {root}version.json" + (release is null ? " (no release given: 404)" : $" (version {release["version"]})"));

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
    var path = request.Url!.AbsolutePath.TrimEnd('/');
    var (status, answer) = (request.HttpMethod, path) switch
    {
        ("POST", "/feedback") => Feedback(body),
        ("POST", "/licenses/activate" or "/licenses/validate" or "/licenses/deactivate") => License(path, body),
        ("GET", "/version.json") when release is not null => (200, release.ToJsonString()),
        _ => (404, new JsonObject { ["error"] = $"Nothing is served at {request.HttpMethod} {path}." }.ToJsonString()),
    };
    Console.WriteLine($"{request.HttpMethod} {path} -> {status}");
    var bytes = Encoding.UTF8.GetBytes(answer);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

// Feedback server: refuses a blank message, keeps the rest.
(int, string) Feedback(string body)
{
    string? message;
    try { message = JsonNode.Parse(body)?["message"]?.GetValue<string>(); }
    catch (Exception error) when (error is JsonException or InvalidOperationException) { message = null; }
    if (string.IsNullOrWhiteSpace(message))
        return (400, new JsonObject { ["error"] = "The message is empty." }.ToJsonString());
    File.AppendAllText(feedbackLog, DateTimeOffset.Now.ToString("O") + " " + body.ReplaceLineEndings(" ") + Environment.NewLine);
    return (200, new JsonObject { ["ok"] = true }.ToJsonString());
}

// Licence proxy: no key is known here, so every request is refused, naming what was asked.
(int, string) License(string path, string body)
{
    string? key = null;
    try { key = JsonNode.Parse(body)?["key"]?.GetValue<string>(); }
    catch (Exception error) when (error is JsonException or InvalidOperationException) { }
    var action = path[(path.LastIndexOf('/') + 1)..];
    return (404, new JsonObject
    {
        ["ok"] = false,
        ["error"] = $"The license key \"{key}\" is not known, so it can't be used to {action}.",
    }.ToJsonString());
}
