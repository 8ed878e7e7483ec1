/*
 * Checks license keys against Gumroad's verify endpoint by posting a form and reading the JSON
 * reply. Activation and validation share VerifyAsync and differ only in whether the use count is
 * incremented. A reply passes only when its success flag is set and the purchase is not marked
 * refunded or charged back. Customer and product details are then copied from the purchase object.
 * Deactivation never reaches the network and reports success, and verification results carry a
 * null instance id.
 */
using System.Net.Http;
using System.Text.Json;

namespace DaldaVik.Licensing;

public sealed record GumroadOptions(string VerifyUrl, string ProductPermalink)
{
    /// <summary>
    /// False for a blank permalink or one containing "YOUR_" (ordinal, so case-sensitive).
    /// VerifyAsync then rejects without any network call.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(ProductPermalink) &&
        !ProductPermalink.Contains("YOUR_", StringComparison.Ordinal);

    public static GumroadOptions FromConfig() => new(
        VerifyUrl: "https://api.gumroad.com/v2/licenses/verify",
        ProductPermalink: "YOUR_GUMROAD_PRODUCT_PERMALINK");
}

/// <summary>
/// Gumroad license verification.
///
/// One verify call checks the key and, with <c>increment_uses_count=true</c>,
/// counts a use, so the same call serves both activation and revalidation.
/// Deactivation is a local free-up only — see <see cref="DeactivateAsync"/>.
/// </summary>
public sealed class GumroadLicenseProvider : ILicenseProvider
{
    private readonly HttpClient _http;
    private readonly GumroadOptions _options;

    public GumroadLicenseProvider(HttpClient http, GumroadOptions options)
    {
        _http = http;
        _options = options;
    }

    public string Id => "gumroad";

    public string DisplayName => "Gumroad";

    /// <summary>
    /// Counts a use on Gumroad's side. ValidateAsync passes false, so revalidation does not add to
    /// the count, and instanceId is not sent.
    /// </summary>
    public Task<LicenseCheckResult> ActivateAsync(
        string licenseKey, CancellationToken cancellationToken) =>
        VerifyAsync(licenseKey, incrementUses: true, cancellationToken);

    public Task<LicenseCheckResult> ValidateAsync(
        string licenseKey, string? instanceId, CancellationToken cancellationToken) =>
        VerifyAsync(licenseKey, incrementUses: false, cancellationToken);

    /// <summary>
    /// No call is made to Gumroad: this only stops using the key on this
    /// computer and reports success.
    /// </summary>
    public Task<LicenseCheckResult> DeactivateAsync(
        string licenseKey, string? instanceId, CancellationToken cancellationToken) =>
        Task.FromResult(LicenseCheckResult.Active(
            licenseKey: licenseKey,
            instanceId: instanceId,
            customerEmail: null,
            customerName: null,
            productName: null));

    private async Task<LicenseCheckResult> VerifyAsync(
        string licenseKey, bool incrementUses, CancellationToken cancellationToken)
    {
        if (!_options.IsConfigured)
        {
            return LicenseCheckResult.Reject(
                "Gumroad product permalink is not configured. " +
                "Set StoreConfig.GumroadProductPermalink.");
        }

        var raw = await LicenseHttp.PostFormAsync(_http, _options.VerifyUrl, new Dictionary<string, string>
        {
            ["product_id"] = _options.ProductPermalink,
            ["license_key"] = licenseKey.Trim(),
            ["increment_uses_count"] = incrementUses ? "true" : "false",
        }, cancellationToken).ConfigureAwait(false);

        // The JsonDocument is disposed when the method ends, so every value is copied out as a
        // string or bool before returning.
        using var document = LicenseHttp.Parse(raw);
        var root = document.RootElement;

        // When the success flag is not reported as set, the key is rejected with the server's
        // message, or a fallback when the reply has none.
        if (!LicenseHttp.Flag(root, "success"))
        {
            return LicenseCheckResult.Reject(
                LicenseHttp.String(root, "message") ?? "That license key was not accepted.");
        }

        // A refund or a chargeback is reported as a field on the purchase,
        // not as a failed request.
        if (root.TryGetProperty("purchase", out var purchase) &&
            purchase.ValueKind == JsonValueKind.Object)
        {
            // Only a JSON true counts here; a missing field, false, or the string "true" lets the
            // purchase through.
            if (purchase.TryGetProperty("refunded", out var refunded) &&
                refunded.ValueKind == JsonValueKind.True)
            {
                return LicenseCheckResult.Reject("This purchase was refunded.");
            }

            if (purchase.TryGetProperty("chargebacked", out var chargebacked) &&
                chargebacked.ValueKind == JsonValueKind.True)
            {
                return LicenseCheckResult.Reject("This purchase was charged back.");
            }
        }

        string? customerEmail = null;
        string? customerName = null;
        string? productName = null;

        // If purchase is absent or not an object, all three details stay null and the key is still
        // accepted.
        if (root.TryGetProperty("purchase", out var details) &&
            details.ValueKind == JsonValueKind.Object)
        {
            customerEmail = LicenseHttp.String(details, "email");
            customerName = LicenseHttp.String(details, "full_name");
            productName = LicenseHttp.String(details, "product_name");
        }

        // The trimmed key is returned so the stored key matches the one sent to Gumroad;
        // instanceId is null because the reply is not read for one.
        return LicenseCheckResult.Active(
            licenseKey: licenseKey.Trim(),
            instanceId: null,
            customerEmail: customerEmail,
            customerName: customerName,
            productName: productName);
    }
}
