using DaldaVik.Conversion;

namespace DaldaVik.Platform;

/// <summary>
/// explorer right-click registration: "Convert to JPG" / "Convert to PNG". The verb names and the
/// `--convert-jpg` / `--convert-png` flags are persisted contracts, never renamed.
/// Registered per extension (every supported image format), one SystemFileAssociations verb per
/// target format, so the menu does not depend on any user file association.
/// </summary>
public static class ContextMenuRegistrar
{
    public static void Register(IRegistry registry, string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath))
            throw new ArgumentException("The executable path is required.", nameof(exePath));

        // Quotes are removed because QuoteCommand adds its own; stray ones would break the command
        // line.
        var exe = exePath.Replace("\"", "", StringComparison.Ordinal);
        foreach (var extension in SupportedFormats.AllExtensions)
        {
            WriteVerb(registry, extension, "ConvertJpg", "Convert to JPG with AllToJPG", "--convert-jpg", exe);
            WriteVerb(registry, extension, "ConvertPng", "Convert to PNG with AllToJPG", "--convert-png", exe);
        }
    }

    /// <summary>
    /// Removes keys under the old DaldaVik prefix and the DaldaVik Run value; it walks Extensions, not
    /// AllExtensions.
    /// </summary>
    public static void RemovePreviousProduct(IRegistry registry)
    {
        foreach (var extension in SupportedFormats.Extensions)
        {
            // DeleteTree takes the verb key and its command subkey together.
            registry.DeleteTree($@"Software\Classes\SystemFileAssociations\{extension}\shell\DaldaVik.ConvertJpg");
            registry.DeleteTree($@"Software\Classes\SystemFileAssociations\{extension}\shell\DaldaVik.ConvertPng");
        }
        registry.DeleteValue(StartupRegistration.KeyPath, "DaldaVik");
    }

    public static void Unregister(IRegistry registry)
    {
        foreach (var extension in SupportedFormats.AllExtensions)
        {
            registry.DeleteTree(VerbKey(extension, "ConvertJpg"));
            registry.DeleteTree(VerbKey(extension, "ConvertPng"));
        }
    }

    /// <summary>the verb command: <c>"&lt;exe&gt;" --convert-jpg "%1"</c>.</summary>
    public static string QuoteCommand(string exePath, string flag)
    {
        var exe = exePath.Replace("\"", "", StringComparison.Ordinal);
        // "%1" is quoted so Explorer passes paths with spaces as one argument.
        return $"\"{exe}\" {flag} \"%1\"";
    }

    private static void WriteVerb(IRegistry registry, string extension, string verb, string label, string flag, string exe)
    {
        var key = VerbKey(extension, verb);
        // The default value and MUIVerb both carry the label shown in the menu.
        registry.SetString(key, "", label);
        registry.SetString(key, "MUIVerb", label);
        // Document lets a multi-file selection launch the verb once per selected file.
        registry.SetString(key, "MultiSelectModel", "Document");
        // An empty NeverDefault value stops the verb from taking double-click.
        registry.SetString(key, "NeverDefault", "");
        // ",0" selects the first icon resource in the executable.
        registry.SetString(key, "Icon", exe + ",0");
        registry.SetString(key + @"\command", "", QuoteCommand(exe, flag));
    }

    /// <summary>
    /// The prefix keeps the entries apart from other programs' verbs under the same extension.
    /// </summary>
    public static string VerbKey(string extension, string verb) => $@"Software\Classes\SystemFileAssociations\{extension}\shell\{StoreConfig.ShellPrefix}.{verb}";
}
