/*
 * Defines four entitlement states and a vendor seam whose three cancellable asynchronous calls
 * each return a LicenseCheckResult.
 */
namespace DaldaVik.Licensing;

public enum EntitlementKind
{
    Trial,
    Licensed,
    LicensedOffline,
    Locked
}

/// <summary>Provider-agnostic seam between the store and a concrete licensing vendor.</summary>
public interface ILicenseProvider
{
    string Id { get; }
    string DisplayName { get; }

    Task<LicenseCheckResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken);
    /// <summary>
    /// Validation and deactivation take an instance id besides the key; activation takes only the
    /// key.
    /// </summary>
    Task<LicenseCheckResult> ValidateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken);
    Task<LicenseCheckResult> DeactivateAsync(string licenseKey, string instanceId, CancellationToken cancellationToken);
}
