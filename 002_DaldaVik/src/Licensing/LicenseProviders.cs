using System.Net.Http;

namespace DaldaVik.Licensing;

public static class LicenseProviders
{
    /// <summary>Points the Creem provider at another licence proxy, such as a local stand-in.</summary>
    public const string LicenseUrlVariable = "ALLTOJPG_LICENSE_URL";

    /// <summary>The provider <see cref="StoreConfig.LicenseProviderId"/> names.</summary>
    public static ILicenseProvider CreateDefault(HttpClient http)
    {
        if (StoreConfig.LicenseProviderId.Equals("gumroad", StringComparison.OrdinalIgnoreCase))
            return new GumroadLicenseProvider(http, GumroadOptions.FromConfig());

        var options = CreemOptions.FromConfig();
        var custom = Environment.GetEnvironmentVariable(LicenseUrlVariable);
        if (!string.IsNullOrWhiteSpace(custom))
            options = options with { ApiBase = custom.Trim() };
        return new CreemLicenseProvider(http, options, Environment.MachineName);
    }
}
