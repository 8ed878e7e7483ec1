namespace DaldaVik.Platform;

/// <summary>Thin seam over HKCU registry calls. Paths are relative to HKEY_CURRENT_USER.</summary>
public interface IRegistry
{
    string? GetString(string keyPath, string valueName);
    /// <summary>
    /// Paths are relative to HKEY_CURRENT_USER, as with every call on this interface.
    /// </summary>
    void SetString(string keyPath, string valueName, string value);
    void DeleteValue(string keyPath, string valueName);

    void DeleteTree(string keyPath);
}
