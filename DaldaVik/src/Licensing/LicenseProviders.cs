using System.Net.Http;

namespace DaldaVik.Licensing;

public static class LicenseProviders
{
    /// <summary>The provider <see cref="StoreConfig.LicenseProviderId"/> names.</summary>
    public static ILicenseProvider CreateDefault(HttpClient http)
    {
        if (StoreConfig.LicenseProviderId.Equals("gumroad", StringComparison.OrdinalIgnoreCase))
            return new GumroadLicenseProvider(http, GumroadOptions.FromConfig());

        return new CreemLicenseProvider(http, CreemOptions.FromConfig(), Environment.MachineName);
    }
}
