namespace DaldaVik;

/// <summary>
/// One-time-pay launch pricing: list price is <see cref="LaunchPrice"/> and no
/// undocumented discounts are configured. Keep <see cref="LaunchDiscountCode"/> empty.
/// </summary>
public static class StoreConfig
{
    /// <summary>
    /// These four names share one string; the shell verb keys, the Run value and the app-data
    /// folder are all located by them, so a rename orphans existing registrations.
    /// </summary>
    public const string ProductDisplayName = "AllToJPG";
    public const string ShellPrefix = "AllToJPG";
    public const string RunValueName = "AllToJPG";
    public const string AppDataFolderName = "AllToJPG";

    /// <summary>Regular one-time price (from product page).</summary>
    public const string RegularPrice = "$4.99";

    /// <summary>Current single-time cost; app copy uses this when promo is off.</summary>
    public const string LaunchPrice = "$4.99";

    /// <summary>
    /// No checkout discount or passive countdown. Regular price is the
    /// current single-time cost. End date retained for reference only.
    /// </summary>
    public const bool LaunchPromoActive = false;

    /// <summary>
    /// Checkout link has no auto-applied coupon. Buyer may enter a code at
    /// checkout if one is added in Creem later; nothing is sent by the app.
    /// </summary>
    public const string LaunchDiscountCode = "";

    /// <summary>Single payment provider for activation and optional signed-license verification.</summary>
    public const string LicenseProviderId = "creem";

    /// <summary>Creem 1-2-1 checkout link (prod_… = Creem product id).</summary>
    public const string CreemCheckoutUrl = "https://www.creem.io/payment/prod_PLACEHOLDER?metadata[source]=app";

    /// <summary>Creem product id for this payment link (must match URL and API responses).</summary>
    public const string CreemProductId = "prod_PLACEHOLDER";

    /// <summary>Public license proxy base URL (server holds the Creem key; app never sees it).</summary>
    public const string CreemLicenseApiBase = "https://www.app.example/api/licenses";

    /// <summary>Lemon Squeezy checkout link.</summary>
    public const string LemonSqueezyCheckoutUrl = "https://alltojpg.lemonsqueezy.com/checkout/buy/00000000-0000-0000-0000-000000000000";

    /// <summary>Lemon Squeezy product id from store admin (validate only).</summary>
    public const int LemonSqueezyProductId = 0;

    /// <summary>Lemon Squeezy store id (optional activation guard).</summary>
    public const string LemonSqueezyStoreId = "";

    /// <summary>Product permalink slug only (Gumroad local test mode).</summary>
    public const string GumroadProductPermalink = "YOUR_GUMROAD_PRODUCT_PERMALINK";

    /// <summary>Shown when online activation is off: opens Gumroad product page.</summary>
    public const string GumroadCheckoutUrl = "https://YOUR_STORE.gumroad.com/l/YOUR_PERMALINK";

    /// <summary>
    /// The displayed price is always the regular price; the launch promo flag has no effect on it.
    /// </summary>
    public static string DisplayPrice => RegularPrice;
    public static string FreeTrialSentence => $"Free trial: {TrialConversionLimit} conversions";

    /// <summary>
    /// Only read through IsLaunchPromo, which already returns false while LaunchPromoActive is
    /// false.
    /// </summary>
    public static readonly DateTime LaunchPromoEndDate = new DateTime(2026, 12, 2);

    public static bool IsLaunchPromo(DateTime utcNow) => IsLaunchPromo(utcNow, LaunchPromoActive, LaunchPromoEndDate);

    /// <summary>
    /// Compares calendar dates only, so the whole end day still counts as promo; with promoEnabled
    /// false the date is never checked.
    /// </summary>
    public static bool IsLaunchPromo(DateTime utcNow, bool promoEnabled, DateTime endDate) =>
        promoEnabled && utcNow.Date <= endDate.Date;

    /// <summary>
    /// The utcNow argument is unused, so the sentence is the same on every date.
    /// </summary>
    public static string PriceSentence(DateTime utcNow) => $"{LaunchPrice} one-time";
    public const int TrialDays = 7;
    /// <summary>
    /// The trial counts both days and conversions; FreeTrialSentence mentions only the conversion
    /// limit.
    /// </summary>
    public const int TrialConversionLimit = 50;
    public const int RevalidateAfterDays = 7;

    /// <summary>
    /// Stored in local license records; changing it changes the version tag written to those
    /// records.
    /// </summary>
    public const string LocalRecordVersion = "daldavik-local-v1";
    public const string LemonSqueezyActivateUrl = "https://api.lemonsqueezy.com/v1/licenses/activate";
    public const string LemonSqueezyValidateUrl = "https://api.lemonsqueezy.com/v1/licenses/validate";
    public const string LemonSqueezyDeactivateUrl = "https://api.lemonsqueezy.com/v1/licenses/deactivate";
    public const string GumroadVerifyUrl = "https://api.gumroad.com/v2/licenses/verify";
}
