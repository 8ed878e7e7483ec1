/*
 * Decides whether this PC may convert, using a saved license and a trial record held by
 * JsonAppStore, and consults the provider only on activation, deactivation and throttled
 * revalidation. Evaluate is the one place that turns those two records into an Entitlement.
 * LoadOffline reads both records from the store, runs Evaluate and caches the answer in Current.
 * The success paths of the other methods end by calling it, so Current matches what was just
 * written. The seven-day window appears twice, as the revalidation interval here and as the
 * Licensed versus LicensedOffline split in Evaluate, and both comparisons agree at exactly seven
 * days.
 */
using DaldaVik.Time;

namespace DaldaVik.Licensing;

/// <summary>
/// Owns the answer to "should this PC convert right now?".
///
/// Precedence:
///  1. A signature-valid local key wins. Conversion keeps working even when the
///     store is unreachable.
///  2. Otherwise the signed trial decides.
///
/// Online checks are rate-limited. A network failure never takes away a saved key.
/// </summary>
public sealed class EntitlementService
{
    private readonly JsonAppStore _store;
    private readonly ILicenseProvider _provider;
    private readonly IClock _clock;

    public EntitlementService(JsonAppStore store, ILicenseProvider provider, IClock clock)
    {
        _store = store;
        _provider = provider;
        _clock = clock;
    }

    /// <summary>
    /// Starts Locked, so anything that reads Current before the first LoadOffline sees no
    /// permission to convert.
    /// </summary>
    public Entitlement Current { get; private set; } = new()
    {
        Kind = EntitlementKind.Locked,
        Headline = "Checking license…",
    };

    /// <summary>
    /// Decide from local state only. Safe to call at any time, offline included.
    /// </summary>
    public Entitlement LoadOffline()
    {
        // The current time is handed to the store along with the trial load. A missing license
        // comes back as null, which Evaluate treats as no key.
        var trial = _store.LoadOrCreateTrial(_clock.UtcNow);
        var license = _store.LoadLicense();
        Current = Evaluate(trial, license);
        return Current;
    }

    /// <summary>
    /// Ask the store about a saved key. Throttled to once every seven days.
    /// </summary>
    public async Task<Entitlement> RefreshOnlineAsync(CancellationToken cancellationToken)
    {
        var license = _store.LoadLicense();
        // Without a signature-valid key there is nothing to revalidate, so the answer comes from
        // local state alone.
        if (license == null || !license.SignatureValid)
        {
            return LoadOffline();
        }

        // With a last validation six days ago, 6 < 7 and no call is made; exactly seven days ago
        // is due. Evaluate switches to LicensedOffline at the same mark, so a due key shows as
        // offline until a successful check touches it.
        var due = _clock.UtcNow - license.LastValidatedAt >=
                  TimeSpan.FromDays(7);
        if (!due)
        {
            return LoadOffline();
        }

        try
        {
            var result = await _provider
                .ValidateAsync(license.LicenseKey, license.InstanceId, cancellationToken)
                .ConfigureAwait(false);

            // Only an active answer moves LastValidatedAt forward. A definitive rejection clears
            // the key. Any other inactive answer leaves the record untouched, so the key stays in
            // use and the check repeats on the next call.
            if (result.IsActive)
            {
                _store.TouchLicense(_clock.UtcNow);
            }
            else if (result.DefinitiveRejection)
            {
                // The store itself has revoked it. Drop to the trial. A network
                // failure is not this case and changes nothing.
                _store.ClearLicense();
            }
        }
        catch (LicenseNetworkException)
        {
            // Offline. The key stays usable; try again on a later run.
        }

        // Re-reads the store so Current reflects a touched, cleared or unchanged license.
        return LoadOffline();
    }

    /// <summary>
    /// Verify and store a key. Returns null on success, otherwise a message
    /// safe to show to the user.
    /// </summary>
    public async Task<string?> ActivateAsync(string licenseKey, CancellationToken cancellationToken)
    {
        // Blank or whitespace input is refused before any provider call.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return "Enter a license key.";
        }

        try
        {
            // Only LicenseNetworkException is turned into a message; other exceptions from the
            // provider or store reach the caller.
            var result = await _provider.ActivateAsync(licenseKey, cancellationToken).ConfigureAwait(false);
            if (!result.IsActive)
            {
                return result.Error ?? "That key was not activated.";
            }

            var now = _clock.UtcNow;
            // ActivatedAt and LastValidatedAt share one timestamp, so the next Evaluate sees a
            // validation zero days old and reports Licensed. RefreshOnlineAsync then skips the
            // provider for seven days. The saved key is the one the provider returned, not the raw
            // input.
            _store.SaveLicense(new StoredLicense
            {
                Provider = _provider.Id,
                LicenseKey = result.LicenseKey,
                InstanceId = result.InstanceId,
                CustomerEmail = result.CustomerEmail,
                CustomerName = result.CustomerName,
                ProductName = result.ProductName,
                ProductId = result.ProductId,
                ActivatedAt = now,
                LastValidatedAt = now,
                SignatureValid = true,
            });
            // Refreshes Current. Its return value is dropped because null is what signals success.
            LoadOffline();
            return null;
        }
        catch (LicenseNetworkException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// Free this PC's seat. The key stays valid for use elsewhere.
    /// </summary>
    public async Task<string?> DeactivateAsync(CancellationToken cancellationToken)
    {
        var license = _store.LoadLicense();
        // With no saved key there is no seat to free, so Current is refreshed and success is
        // reported.
        if (license == null)
        {
            LoadOffline();
            return null;
        }

        try
        {
            var result = await _provider
                .DeactivateAsync(license.LicenseKey, license.InstanceId, cancellationToken)
                .ConfigureAwait(false);
            // IsActive is read here as the deactivation call succeeding. A false result keeps the
            // local license and returns the provider's message or a fallback.
            if (!result.IsActive)
            {
                return result.Error ?? "The license is still active on this PC.";
            }
        }
        catch (LicenseNetworkException exception)
        {
            return "You're offline, so the license stays on this PC. " + exception.Message;
        }

        // The license is cleared only after the provider succeeds, so an offline attempt leaves
        // this PC licensed.
        _store.ClearLicense();
        LoadOffline();
        return null;
    }

    /// <summary>
    /// Record a successful write and re-evaluate the entitlement.
    /// </summary>
    public Entitlement RecordConversion(string outputPath)
    {
        // Licensed runs do not consume trial conversions, and a blank path records nothing. Both
        // cases return the cached Current unchanged.
        if (Current.IsLicensed || string.IsNullOrWhiteSpace(outputPath))
        {
            return Current;
        }

        // Re-evaluating right after recording means that reaching the conversion limit shows up in
        // Current straight away.
        _store.RecordOutput(outputPath);
        return LoadOffline();
    }

    private Entitlement Evaluate(TrialRecord trial, StoredLicense? license)
    {
        // A signature-valid key wins before the trial is consulted, however old its last
        // validation. Age only selects the Licensed or LicensedOffline wording.
        if (license is { SignatureValid: true })
        {
            var validatedRecently = _clock.UtcNow - license.LastValidatedAt <
                                    TimeSpan.FromDays(7);
            // Email is preferred over name in the headline; with neither, the headline is plain
            // "Licensed".
            var shownName = license.CustomerEmail ?? license.CustomerName;
            return new Entitlement
            {
                Kind = validatedRecently ? EntitlementKind.Licensed : EntitlementKind.LicensedOffline,
                Headline = validatedRecently
                    ? shownName == null
                        ? "Licensed"
                        : $"Licensed · {shownName}"
                    : "Licensed · offline",
                Detail = validatedRecently
                    ? "This PC is activated. Conversion stays on this computer if the network is down."
                    : "Using the saved activation. AllToJPG will check the key again when it can reach the store.",
                CustomerEmail = license.CustomerEmail,
                CustomerName = license.CustomerName,
            };
        }

        // A trial record whose signature fails locks conversion outright, with no day or
        // conversion counts reported.
        if (!trial.SignatureValid)
        {
            return new Entitlement
            {
                Kind = EntitlementKind.Locked,
                Headline = "Trial record couldn't be verified",
                Detail = "The local trial file was changed. A license key is required to keep converting.",
            };
        }

        // Suppose the trial starts on day 0, so it ends on day 7, and LastSeen is day 5. A clock
        // reading day 3 is more than a day behind LastSeen, so day 5 is used and 2 days remain. A
        // reading of day 4.5 is within the one-day tolerance and is used as is. A default LastSeen
        // skips this guard.
        var endsAt = trial.StartedAt.AddDays(7);
        var currentTime = _clock.UtcNow;
        if (trial.LastSeen != default && currentTime < trial.LastSeen.AddDays(-1))
        {
            currentTime = trial.LastSeen;
        }

        var timeLeft = endsAt - currentTime;
        // Time is checked first: with zero or negative time left the trial ends even if
        // conversions remain. ConversionsRemaining still reports the unused count, never below
        // zero.
        if (timeLeft <= TimeSpan.Zero)
        {
            return new Entitlement
            {
                Kind = EntitlementKind.Locked,
                Headline = "Trial ended",
                Detail = $"The {7}-day trial is over. A license keeps AllToJPG converting.",
                ConversionsUsed = trial.Conversions,
                DaysRemaining = 0,
                ConversionsRemaining = Math.Max(0, 50 - trial.Conversions),
            };
        }

        // timeLeft is positive at this point, so the rounded-up DaysRemaining is at least 1.
        if (trial.Conversions >= 50)
        {
            return new Entitlement
            {
                Kind = EntitlementKind.Locked,
                Headline = "Trial ended",
                Detail = $"The {50} free conversions are used. A license keeps AllToJPG converting.",
                ConversionsUsed = trial.Conversions,
                ConversionsRemaining = 0,
                DaysRemaining = Math.Max(0, (int)Math.Ceiling(timeLeft.TotalDays)),
            };
        }

        var remaining = 50 - trial.Conversions;
        // Days round up and never show below 1: 0.2 days left shows 1, and 2.5 days shows 3. With
        // 12 conversions used and 2.5 days left, the headline reads "Trial · 38 left · 3d".
        var days = Math.Max(1, (int)Math.Ceiling(timeLeft.TotalDays));
        return new Entitlement
        {
            Kind = EntitlementKind.Trial,
            Headline = $"Trial · {remaining} left · {days}d",
            Detail = $"Free until {remaining} more conversions or {days} days, whichever comes first.",
            ConversionsUsed = trial.Conversions,
            ConversionsRemaining = remaining,
            DaysRemaining = days,
        };
    }
}
