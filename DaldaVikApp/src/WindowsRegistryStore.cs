/*
 * Reads, writes and deletes string values under the current user's registry hive, opening and
 * disposing a key on each call.
 */
namespace DaldaVik.App;

using Microsoft.Win32;
using DaldaVik.Platform;

/// <summary>Windows's HKCU implementation of the injected Explorer store.</summary>
internal sealed class WindowsRegistryStore : IRegistry
{
    public string? GetString(string keyPath, string valueName)
    {
        using var key = Registry.CurrentUser.OpenSubKey(keyPath);
        // A missing key or a non-string value yields null, and an empty name reads the key's
        // default value.
        return key?.GetValue(valueName.Length == 0 ? "" : valueName) as string;
    }

    public void SetString(string keyPath, string valueName, string value)
    {
        // Creates the key when absent; a null result becomes an exception.
        using var key = Registry.CurrentUser.CreateSubKey(keyPath, true)
            ?? throw new InvalidOperationException($"Couldn't create {keyPath}");
        key.SetValue(valueName, value, RegistryValueKind.String);
    }

    public void DeleteValue(string keyPath, string valueName)
    {
        using var key = Registry.CurrentUser.OpenSubKey(keyPath, true);
        // A missing key or value is ignored rather than thrown.
        if (key is null) return;
        key.DeleteValue(valueName, false);
    }

    public void DeleteTree(string keyPath)
    {
        // Passing false keeps an absent subtree from throwing.
        Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
    }
}
