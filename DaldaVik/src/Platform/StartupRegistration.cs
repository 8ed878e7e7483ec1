namespace DaldaVik.Platform;

/// <summary>
/// Per-user "start with Windows" registration: an HKCU Run value that launches the app with
/// --autostart, which maps to the quiet tray-only path.
/// </summary>
public static class StartupRegistration
{
    public const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string AutostartArgument = "--autostart";
    public const string ShowSettingsArgument = "--show-settings";

    /// <summary>True when a second AllToJPG launch should open settings instead of starting another instance.</summary>
    public static bool IsShowSettings(string[] args) =>
        args.Any(arg => arg.Equals(ShowSettingsArgument, StringComparison.OrdinalIgnoreCase));

    public static void Apply(IRegistry registry, bool enabled, string exePath)
    {
        if (!enabled)
        {
            // Disabling removes the value; nothing else is written.
            registry.DeleteValue(KeyPath, StoreConfig.RunValueName);
            return;
        }
        // Writing again replaces an entry that points at an older executable location.
        registry.SetString(KeyPath, StoreConfig.RunValueName, CommandFor(exePath));
    }

    /// <summary>
    /// Value data is a command line string, so a path with spaces needs its own quotes.
    /// </summary>
    public static string CommandFor(string exePath)
    {
        var exe = exePath.Replace("\"", "", StringComparison.Ordinal);
        return "\"" + exe + "\" " + AutostartArgument;
    }

    /// <summary>True only when the stored command starts with this exact executable.</summary>
    public static bool IsRegisteredFor(IRegistry registry, string exePath)
    {
        var command = registry.GetString(KeyPath, StoreConfig.RunValueName);
        if (string.IsNullOrWhiteSpace(command) || string.IsNullOrWhiteSpace(exePath))
            return false;
        // The stored command and exePath lose quotes the same way so the comparison lines up.
        var exe = exePath.Replace("\"", "", StringComparison.Ordinal).Trim();
        return ExecutableOf(command).Equals(exe, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Leading executable of a stored command line: quoted path stripped, else up to the first .exe.</summary>
    public static string ExecutableOf(string command)
    {
        var text = command.Trim();
        if (text.StartsWith("\"", StringComparison.Ordinal))
        {
            var close = text.IndexOf('"', 1);
            // A quoted path without a closing quote is taken to the end of the text.
            return (close > 0 ? text[1..close] : text[1..]).Trim();
        }
        var exeAt = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Cuts just after ".exe", so an unquoted "C:\a b\x.exe --autostart" yields "C:\a b\x.exe".
        return (exeAt >= 0 ? text[..(exeAt + 4)] : text).Trim();
    }

    /// <summary>quiet path: no window / second notification, straight to the watcher → tray.</summary>
    public static bool IsAutostart(string[] args) =>
        args.Any(arg =>
            arg.Equals(AutostartArgument, StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("--tray", StringComparison.OrdinalIgnoreCase));
}
