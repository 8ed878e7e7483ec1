namespace DaldaVik.Licensing;

public interface ITrialMirror
{
    /// <summary>
    /// Returns null when there is nothing to read.
    /// </summary>
    string? Read();

    /// <summary>Best-effort write. Implementations must never throw.</summary>
    void Write(string json);
}

/// <summary>Single egress point for protecting and recovering a serialized license document.</summary>
public interface IDataProtector
{
    string Protect(string plain);
    string Unprotect(string protectedValue);
}
