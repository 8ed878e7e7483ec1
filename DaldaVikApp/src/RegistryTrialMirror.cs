/*
 * Stores a trial record as a JSON string in one per-user registry value and reads it back.
 */
using Microsoft.Win32;
using DaldaVik.Licensing;

namespace DaldaVik.App;

internal sealed class RegistryTrialMirror : ITrialMirror
{
    private static string KeyPath => @"Software\AllToJPG\Trial";

    public string? Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // Returns null when the key or value is missing, or when the value isn't a string.
        return key?.GetValue("Record") as string;
    }

    public void Write(string json)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath, true);
        // When no key comes back, nothing is written.
        if (key is null)
            return;
        key.SetValue("Record", json, RegistryValueKind.String);
    }
}
