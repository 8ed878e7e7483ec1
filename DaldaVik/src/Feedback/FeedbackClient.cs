using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using DaldaVik.Licensing;

namespace DaldaVik.Feedback;

/// <summary>What is sent about this installation when the user leaves the box ticked.</summary>
public sealed class FeedbackDiagnostics
{
    public string AppVersion { get; init; } = "";
    public string Os { get; init; } = "";
    public string Framework { get; init; } = "";
    public string License { get; init; } = "";
}

public sealed class FeedbackSendResult
{
    public bool Success { get; init; }

    /// <summary>The message or the address needs fixing; nothing was sent, or the server refused it.</summary>
    public bool Invalid { get; init; }

    public bool RateLimited { get; init; }
    public string Message { get; init; } = "";

    /// <summary>On a failed send: the message as plain text, for the copy fallback.</summary>
    public string? PayloadText { get; init; }

    /// <summary>On a failed send: a mailto: link to support with the same text.</summary>
    public string? MailtoUri { get; init; }
}

/// <summary>Sends the Feedback page's message to the support endpoint.</summary>
public sealed class FeedbackClient
{
    /// <summary>Points the client at another feedback endpoint, such as a local stand-in.</summary>
    public const string EndpointVariable = "ALLTOJPG_FEEDBACK_URL";
    public const string DefaultEndpoint = "https://www.app.example/api/feedback";
    public const string DefaultSupportEmail = "support@app.example";

    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly HttpClient _http;
    private readonly string _endpoint;
    private readonly string _supportEmail;

    public FeedbackClient(HttpClient? http, string? endpoint, string? supportEmail)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var custom = Environment.GetEnvironmentVariable(EndpointVariable);
        _endpoint = endpoint ?? (string.IsNullOrWhiteSpace(custom) ? DefaultEndpoint : custom.Trim());
        _supportEmail = supportEmail ?? DefaultSupportEmail;
    }

    public static FeedbackDiagnostics CreateDiagnostics(string appVersion, string osDescription,
        string frameworkDescription, EntitlementKind license) => new()
    {
        AppVersion = appVersion,
        Os = osDescription.Trim(),
        Framework = frameworkDescription.Trim(),
        License = license.ToString(),
    };

    public async Task<FeedbackSendResult> SendAsync(string message, string? email, FeedbackDiagnostics? diagnostics)
    {
        message = (message ?? "").Trim();
        email = string.IsNullOrWhiteSpace(email) ? null : email!.Trim();
        if (message.Length == 0)
            return new FeedbackSendResult { Invalid = true, Message = "Write a message before sending." };
        if (email is not null && !IsAddress(email))
            return new FeedbackSendResult { Invalid = true, Message = "That email address doesn't look right. Fix it or leave it empty." };

        var json = JsonSerializer.Serialize(new { message, email, diagnostics }, Options);
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(_endpoint, content).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (status is >= 200 and < 300)
                return new FeedbackSendResult { Success = true, Message = "Thanks! Your message was sent." };
            if (status == 429)
                return new FeedbackSendResult { RateLimited = true, Message = "Too many messages were sent from this PC. Please try again later." };
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                var reason = Reason(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                return new FeedbackSendResult { Invalid = true, Message = reason ?? "The message was not accepted." };
            }
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException)
        {
            // No answer at all; the fallbacks below still get the message to support.
        }

        var payload = PlainText(message, email, diagnostics);
        return new FeedbackSendResult
        {
            Message = "Couldn't send the message. Copy it, or open it in your email app instead.",
            PayloadText = payload,
            MailtoUri = "mailto:" + _supportEmail + "?subject=" + Uri.EscapeDataString("AllToJPG feedback") +
                        "&body=" + Uri.EscapeDataString(payload),
        };
    }

    private static bool IsAddress(string email)
    {
        try
        {
            return new MailAddress(email).Address.Equals(email, StringComparison.OrdinalIgnoreCase);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>The server's "error" field, else its body, else null.</summary>
    private static string? Reason(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (LicenseHttp.String(document.RootElement, "error") is { Length: > 0 } error) return error;
        }
        catch (JsonException)
        {
        }
        return string.IsNullOrWhiteSpace(body) ? null : body.Trim();
    }

    private static string PlainText(string message, string? email, FeedbackDiagnostics? diagnostics)
    {
        var text = new StringBuilder(message);
        text.Append("\n\nEmail: ").Append(email ?? "(none)");
        if (diagnostics is not null)
        {
            text.Append("\nApp version: ").Append(diagnostics.AppVersion)
                .Append("\nOS: ").Append(diagnostics.Os)
                .Append("\nFramework: ").Append(diagnostics.Framework)
                .Append("\nLicense: ").Append(diagnostics.License);
        }
        return text.ToString();
    }
}
