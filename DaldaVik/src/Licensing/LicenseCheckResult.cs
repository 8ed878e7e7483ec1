namespace DaldaVik.Licensing;

/// <summary>What a licence provider answered about a key.</summary>
public sealed class LicenseCheckResult
{
    public bool IsActive { get; init; }

    /// <summary>The store itself said no, as opposed to not being reachable.</summary>
    public bool DefinitiveRejection { get; init; }

    public string? Error { get; init; }
    public string LicenseKey { get; init; } = "";
    public string? InstanceId { get; init; }
    public string? CustomerEmail { get; init; }
    public string? CustomerName { get; init; }
    public string? ProductName { get; init; }
    public int? ProductId { get; init; }

    public static LicenseCheckResult Active(string licenseKey, string? instanceId = null, string? customerEmail = null,
        string? customerName = null, string? productName = null) => new()
    {
        IsActive = true,
        LicenseKey = licenseKey,
        InstanceId = instanceId,
        CustomerEmail = customerEmail,
        CustomerName = customerName,
        ProductName = productName,
    };

    public static LicenseCheckResult Reject(string error) => new() { DefinitiveRejection = true, Error = error };
}

/// <summary>The store could not be reached or gave no usable answer; the message is shown to the user.</summary>
public sealed class LicenseNetworkException : Exception
{
    public LicenseNetworkException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
