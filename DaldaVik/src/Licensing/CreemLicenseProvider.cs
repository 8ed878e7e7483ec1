/*
 * Checks license keys through a proxy. Activate, validate and deactivate each post a small JSON
 * body to their URL from CreemOptions. The body holds the trimmed key and either the instance name
 * or a saved instance id. Every response goes through Parse, which reads the ok, status and
 * expires_at fields and turns them into a LicenseCheckResult.
 */
using System.Net.Http;
using System.Text.Json;

namespace DaldaVik.Licensing;

/// <summary>
/// Provider-neutral Creem verification through the public license proxy. It supplies the
/// product identifier and never contains the license API key.
/// </summary>
public sealed class CreemLicenseProvider : ILicenseProvider
{
    private readonly HttpClient _http;
    private readonly CreemOptions _options;
    private readonly string _instanceName;

    public string Id => "creem";
    public string DisplayName => "Creem";

    public CreemLicenseProvider(HttpClient http, CreemOptions options, string instanceName)
    {
        _http = http;
        _options = options;
        // A blank or whitespace name falls back to the product display name; otherwise it is
        // trimmed, so " Office PC " becomes "Office PC".
        _instanceName = string.IsNullOrWhiteSpace(instanceName) ? StoreConfig.ProductDisplayName : instanceName.Trim();
    }

    public async Task<LicenseCheckResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken)
    {
        var payload = new Dictionary<string, string>
        {
            ["key"] = licenseKey.Trim(),
            ["instance_name"] = _instanceName
        };
        var body = await LicenseHttp.PostJsonAsync(_http, _options.ActivateUrl, payload, cancellationToken).ConfigureAwait(false);
        return Parse(body, licenseKey, requireActive: true);
    }

    public async Task<LicenseCheckResult> ValidateAsync(string licenseKey, string? instanceId, CancellationToken cancellationToken)
    {
        // Validation needs a saved instance id; without one it rejects here and sends no request.
        if (string.IsNullOrWhiteSpace(instanceId))
            return LicenseCheckResult.Reject("This PC has no saved activation to check.");

        var payload = new Dictionary<string, string>
        {
            ["key"] = licenseKey.Trim(),
            ["instance_id"] = instanceId
        };
        var body = await LicenseHttp.PostJsonAsync(_http, _options.ValidateUrl, payload, cancellationToken).ConfigureAwait(false);
        return Parse(body, licenseKey, requireActive: true);
    }

    public async Task<LicenseCheckResult> DeactivateAsync(string licenseKey, string? instanceId, CancellationToken cancellationToken)
    {
        // With no instance id there is nothing to release, so it reports Active with the key alone
        // and makes no call.
        if (string.IsNullOrWhiteSpace(instanceId))
            return LicenseCheckResult.Active(licenseKey);

        var payload = new Dictionary<string, string>
        {
            ["key"] = licenseKey.Trim(),
            ["instance_id"] = instanceId
        };
        var body = await LicenseHttp.PostJsonAsync(_http, _options.DeactivateUrl, payload, cancellationToken).ConfigureAwait(false);
        // The status need not be "active" here. Unless the result is a definitive rejection, the
        // caller's instance id is reported as Active.
        var result = Parse(body, licenseKey, requireActive: false);
        if (result.DefinitiveRejection)
            return result;
        return LicenseCheckResult.Active(licenseKey, instanceId);
    }

    private static LicenseCheckResult Parse(string body, string fallbackKey, bool requireActive)
    {
        using var document = LicenseHttp.Parse(body);
        var root = document.RootElement;
        var error = LicenseHttp.String(root, "error");
        var ok = LicenseHttp.Flag(root, "ok");
        var status = LicenseHttp.String(root, "status");
        var instanceId = LicenseHttp.String(root, "instance_id");
        var expiresAt = LicenseHttp.String(root, "expires_at");

        // Checks run in order: ok flag, then status, then expiry. The server's error text wins
        // whenever it is present.
        if (!ok)
            return LicenseCheckResult.Reject(error ?? "That license key was not accepted.");

        // With no error text, status "expired" gives "This license is expired.", and a missing
        // status gives "This license is inactive."
        if (requireActive && (status is null || !status.Equals("active", StringComparison.OrdinalIgnoreCase)))
            return LicenseCheckResult.Reject(error ?? $"This license is {status ?? "inactive"}.");

        // A missing or unparseable expires_at is ignored; only a parsed date before the current
        // UTC time rejects.
        if (expiresAt is not null && DateTimeOffset.TryParse(expiresAt, out var expiry) && expiry < DateTimeOffset.UtcNow)
            return LicenseCheckResult.Reject("This license has expired.");

        // The key returned is the caller's key trimmed, and the instance id comes from the
        // response, so it may be null.
        return LicenseCheckResult.Active(fallbackKey.Trim(), instanceId);
    }
}
