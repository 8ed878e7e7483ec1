namespace DaldaVik.Licensing;

/// <summary>The trial watermark as read from, or written to, the trial stores.</summary>
public sealed class TrialRecord
{
    public DateTimeOffset StartedAt { get; init; }
    public int Baseline { get; init; }
    public IReadOnlyList<string> Outputs { get; init; } = [];
    public DateTimeOffset LastSeen { get; init; }
    public bool SignatureValid { get; init; }

    /// <summary>What the trial counts against its conversion limit.</summary>
    public int Conversions => Baseline + Outputs.Count;

    public static TrialRecord Invalid() => new() { SignatureValid = false };
}

/// <summary>An activated licence as saved on this PC.</summary>
public sealed class StoredLicense
{
    public string Provider { get; init; } = "";
    public string LicenseKey { get; init; } = "";
    public string? InstanceId { get; init; }
    public string? CustomerEmail { get; init; }
    public string? CustomerName { get; init; }
    public string? ProductName { get; init; }
    public int? ProductId { get; init; }
    public DateTimeOffset ActivatedAt { get; init; }
    public DateTimeOffset LastValidatedAt { get; init; }
    public bool SignatureValid { get; init; }
}

/// <summary>Used when no protector is given: the key is stored as it is.</summary>
public sealed class PlainProtector : IDataProtector
{
    public string Protect(string plain) => plain;

    public string Unprotect(string protectedValue) => protectedValue;
}
