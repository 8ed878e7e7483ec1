using DaldaVik.Conversion;

namespace DaldaVik.Licensing;

/// <summary>
/// Checkout links for the active provider. <c>metadata[source]</c> in the Creem link is retained
/// so support can separate the Windows app from the website checkout without revealing buyer identity.
/// </summary>
public static class CheckoutLinks
{
    public static string Url => UrlFor(DateTime.UtcNow);

    /// <summary>false while the store URL still has a placeholder — the app shows a friendly notice instead.</summary>
    public static bool IsConfigured => !IsPlaceholder(CheckoutUrl());

    /// <summary>
    /// Any other provider counts as configured; for creem only an empty product id fails, and
    /// PLACEHOLDER still passes.
    /// </summary>
    public static bool ProductIdConfigured =>
        StoreConfig.LicenseProviderId.Equals("gumroad", StringComparison.OrdinalIgnoreCase)
            ? new GumroadOptions(StoreConfig.GumroadVerifyUrl, StoreConfig.GumroadProductPermalink).IsConfigured
            : !StoreConfig.LicenseProviderId.Equals("creem", StringComparison.OrdinalIgnoreCase) ||
              !String.IsNullOrWhiteSpace(StoreConfig.CreemProductId);

    public static bool IsPlaceholder(string? url) =>
        string.IsNullOrWhiteSpace(url) || url.Contains("YOUR_", StringComparison.Ordinal);

    /// <summary>the currently configured checkout URL for the active provider.</summary>
    public static string CheckoutUrl()
    {
        if (StoreConfig.LicenseProviderId.Equals("gumroad", StringComparison.OrdinalIgnoreCase))
            return StoreConfig.GumroadCheckoutUrl;
        if (StoreConfig.LicenseProviderId.Equals("creem", StringComparison.OrdinalIgnoreCase))
            return StoreConfig.CreemCheckoutUrl;
        // Every provider id other than gumroad or creem falls through to Lemon Squeezy.
        return StoreConfig.LemonSqueezyCheckoutUrl;
    }

    /// <summary>URL to open for fixed-price checkout (optional discount for launch).</summary>
    public static string UrlFor(DateTime utcNow)
    {
        var baseUrl = CheckoutUrl();
        var onLaunch = StoreConfig.IsLaunchPromo(utcNow);
        return WithLaunchDiscount(baseUrl, onLaunch, StoreConfig.LaunchDiscountCode, StoreConfig.LicenseProviderId);
    }

    /// <summary>Optional price promo (Lemon). Creem/Gumroad link as configured.</summary>
    public static string WithLaunchDiscount(string url, bool promo, string code, string providerId)
    {
        // With the promo off or no code, the URL is returned unchanged; LaunchDiscountCode is
        // empty, so this always returns here.
        if (!promo || string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(url))
            return url;
        if (providerId.Equals("gumroad", StringComparison.OrdinalIgnoreCase))
            return url;
        if (providerId.Equals("creem", StringComparison.OrdinalIgnoreCase))
            return url;
        // Uses "&" when the URL already has a query string, or "?" when it has none.
        var separator = url.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        return url + separator + "checkout[discount_code]=" + Uri.EscapeDataString(code);
    }
}
