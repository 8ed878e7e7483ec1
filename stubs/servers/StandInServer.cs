// Stand-in for AllToJPG's feedback and update servers, on this machine only. Run with the .NET SDK:
//   dotnet run stubs/servers/StandInServer.cs -- [--port 8787] [--feedback-log feedback.log]
//       [--release VERSION INSTALLER]
// and point the program at it with ALLTOJPG_FEEDBACK_URL and ALLTOJPG_UPDATE_URL (README).
// The release's installer is served over TLS on the next port, with a certificate for 127.0.0.1
// made at start and written as a PEM file, which Mono trusts after `cert-sync --user`.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = 8787;
var feedbackLog = Path.GetFullPath("feedback.log");
string? version = null, installer = null;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--feedback-log": feedbackLog = Path.GetFullPath(args[++i]); break;
        case "--release": version = args[++i]; installer = Path.GetFullPath(args[++i]); break;
        default: Console.Error.WriteLine("Unknown argument " + args[i]); return 2;
    }
}

// The manifest UpdateManifest.Parse reads: the installer's SHA-256 is computed here, and its URL
// is on the download port, which follows the final --port.
var downloadPort = port + 1;
JsonObject? release = installer is null ? null : new JsonObject
{
    ["version"] = version,
    ["url"] = $"https://127.0.0.1:{downloadPort}/{Uri.EscapeDataString(Path.GetFileName(installer))}",
    ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer))).ToLowerInvariant(),
    ["notes"] = "Served by the stand-in.",
};

var listener = new HttpListener();
var root = $"http://127.0.0.1:{port}/";
listener.Prefixes.Add(root);
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Feedback: {root}feedback (kept in {feedbackLog})");
Console.WriteLine($"Updates: {root}version.json" + (release is null ? " (no release given: 404)" : $" (version {release["version"]})"));
if (installer is not null)
    _ = ServeInstaller(installer, downloadPort, (string)release!["url"]!).ContinueWith(task =>
    {
        Console.Error.WriteLine("The installer can't be served: " + task.Exception!.InnerException!.Message);
        Environment.Exit(1);
    }, TaskContinuationOptions.OnlyOnFaulted);

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
    var path = request.Url!.AbsolutePath.TrimEnd('/');
    var (status, answer) = (request.HttpMethod, path) switch
    {
        ("POST", "/feedback") => Feedback(body),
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

// Download server: the installer over TLS, read when it is asked for.
async Task ServeInstaller(string file, int tlsPort, string url)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest($"CN=127.0.0.1, O=stand-in {DateTime.UtcNow:yyyyMMddHHmmss}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    var pem = Path.Combine(Path.GetTempPath(), $"alltojpg-stand-in-{tlsPort}.pem");
    File.WriteAllText(pem, certificate.ExportCertificatePem());
    var tcp = new TcpListener(IPAddress.Loopback, tlsPort);
    tcp.Start();
    Console.WriteLine($"Installer: {url} (certificate {pem})");
    while (true)
    {
        using var client = await tcp.AcceptTcpClientAsync();
        try
        {
            using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            var reader = new StreamReader(tls, Encoding.ASCII);
            var line = await reader.ReadLineAsync() ?? "";
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            var parts = line.Split(' ');
            var found = parts is ["GET", _, ..] && Uri.UnescapeDataString(parts[1].TrimStart('/')) == Path.GetFileName(file);
            var bytes = found ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("Not found");
            var head = $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Type: application/octet-stream\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            await tls.WriteAsync(Encoding.ASCII.GetBytes(head));
            await tls.WriteAsync(bytes);
            Console.WriteLine($"GET (TLS) {(parts.Length > 1 ? parts[1] : "?")} -> {(found ? 200 : 404)}");
        }
        catch (Exception error) when (error is IOException or System.Security.Authentication.AuthenticationException)
        {
            Console.WriteLine("TLS connection failed: " + error.Message);
        }
    }
}
