/*
 * Holds a snapshot of what the user may do, with trial counts and display text. Kind alone decides
 * whether conversion is allowed and which settings header is shown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DaldaVik.Time;

namespace DaldaVik.Licensing;

public sealed class Entitlement
{
    public EntitlementKind Kind { get; init; }
    public int ConversionsUsed { get; init; }
    public int ConversionsRemaining { get; init; }
    public int DaysRemaining { get; init; }
    public string? CustomerEmail { get; init; }
    public string? CustomerName { get; init; }
    public string Headline { get; init; } = "";
    public string Detail { get; init; } = "";

    /// <summary>
    /// Trial and both licensed kinds allow conversion; every other kind blocks it.
    /// </summary>
    public bool AllowsConversion => Kind is EntitlementKind.Trial or EntitlementKind.Licensed or EntitlementKind.LicensedOffline;
    public bool IsLicensed => Kind is EntitlementKind.Licensed or EntitlementKind.LicensedOffline;

    /// <summary>Show buy/paste UI: trial or never activated (not lifetime).</summary>
    public bool OfferPurchase => !IsLicensed;

    /// <summary>
    /// For a trial with 1 conversion and 3 days left this gives "Trial: 1 conversion left · 3
    /// days"; any other unlicensed kind shows "Trial ended".
    /// </summary>
    public string SettingsHeader =>
        IsLicensed
            ? "Lifetime license · activated"
            : Kind switch
            {
                EntitlementKind.Trial =>
                    $"Trial: {(ConversionsRemaining == 1 ? "1 conversion" : $"{ConversionsRemaining} conversions")} left · {(DaysRemaining == 1 ? "1 day" : $"{DaysRemaining} days")}",
                _ => "Trial ended"
            };
}
