using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldaVik.Updates;

/// <summary>
/// version.json: { "version": "1.0.3", "url": "https://…/AllToJPG.exe", "sha256": "…64 hex…", "notes": "…" }.
/// a manifest only counts when it is valid, the version is newer, and the hash matches the download.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("url")]
    public string Url { get; init; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("notes")]
    public string? Notes { get; init; }

    /// <summary>public default manifest location.</summary>
    public const string DefaultUrl = "https://www.app.example/alltojpg/version.json";

    /// <summary>parses and validates; null for anything malformed (never a crash).</summary>
    public static UpdateManifest? Parse(string json)
    {
        // Deserialize can throw JsonException or return null for the literal "null"; both end as a
        // null manifest.
        UpdateManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
        }
        catch (JsonException)
        {
            return null;
        }
        if (manifest is null)
            return null;
        // A version string that cannot be parsed rejects the whole manifest, so IsNewerThan only
        // runs on usable versions.
        if (TryParseVersion(manifest.Version) == null)
            return null;
        // Only absolute https URLs pass; http or relative links make the manifest count as
        // malformed.
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return null;
        if (!IsSha256Hex(manifest.Sha256))
            return null;
        return manifest;
    }

    /// <summary>true when this manifest advertises a strictly newer version than <paramref name="current"/>.</summary>
    public bool IsNewerThan(Version current)
    {
        var remote = TryParseVersion(Version);
        // A version with no usable number is never newer.
        return remote is not null && Normalize(remote) > Normalize(current);
    }

    public static Version? TryParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // accepts "1.0.3", "v1.0.3" and suffixes "1.0.3-beta" — only the numeric part matters for comparing
        var trimmed = text.Trim().TrimStart('v', 'V');
        // Cuts at the first '-', '+' or space, so "1.0.3-beta" and "1.0.3" compare equal.
        var dashIndex = trimmed.IndexOfAny(['-', '+', ' ']);
        if (dashIndex >= 0)
            trimmed = trimmed[..dashIndex];
        return System.Version.TryParse(trimmed, out var v) ? v : null;
    }

    private static Version Normalize(Version v) =>
        new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Exactly 64 hex characters in either case, matching the 32-byte SHA-256 digest.
    /// </summary>
    public static bool IsSha256Hex(string? text) =>
        text is { Length: 64 } && text.All(Uri.IsHexDigit);

    /// <summary>the real safety gate: the downloaded file must hash to the manifest's sha256.</summary>
    public bool HashMatches(byte[] fileBytes)
    {
        // ToHexString gives uppercase, so the compare ignores case to accept lowercase manifests.
        var hash = Convert.ToHexString(SHA256.HashData(fileBytes));
        return string.Equals(hash, Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>auto-check policy: only if enabled and at least 24h since the last check.</summary>
    public static bool ShouldAutoCheck(bool enabled, DateTimeOffset? lastCheckUtc, DateTimeOffset nowUtc) =>
        enabled && ShouldAutoCheck(lastCheckUtc, nowUtc);

    /// <summary>24h cadence, independent of the toggle (the manual "Check for updates" button).</summary>
    public static bool ShouldAutoCheck(DateTimeOffset? lastCheckUtc, DateTimeOffset nowUtc) =>
        lastCheckUtc is null ||
        nowUtc - lastCheckUtc.Value >= TimeSpan.FromHours(24) ||
        lastCheckUtc.Value > nowUtc.AddHours(1); // clock jumped backwards — re-check
}
