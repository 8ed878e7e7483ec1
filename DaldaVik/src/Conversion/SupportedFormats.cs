namespace DaldaVik.Conversion;

/// <summary>Input formats the tool accepts, routed to a reader by extension.</summary>
public static class SupportedFormats
{
    // Ordinary (non-RAW) input formats.
    public static readonly string[] Extensions =
        [".webp", ".jfif", ".avif", ".heic", ".heif", ".tif", ".tiff", ".bmp"];

    // Camera RAW formats.

    public static readonly string[] RawExtensions = [".cr2", ".cr3", ".nef", ".arw", ".raf"];

    // Accepted only when the caller opts in to PNG and GIF input.
    public static readonly string[] OptionalExtensions = [".png", ".gif"];

    // Formats considered as clipboard conversion candidates.
    public static readonly string[] ClipboardExtensions =
        [".webp", ".jfif", ".avif", ".heic", ".heif"];

    /// <summary>
    /// PNG and GIF are left out here. ExtensionsFor(true) adds them when the caller opts in.
    /// </summary>
    public static readonly string[] AllExtensions = [.. Extensions, .. RawExtensions];

    public static bool IsRaw(string path) => Matches(path, RawExtensions);
    public static bool IsOptional(string path) => Matches(path, OptionalExtensions);
    public static bool IsClipboardCandidate(string path) => Matches(path, ClipboardExtensions);
    /// <summary>
    /// This overload rejects .png and .gif even though they are listed in OptionalExtensions.
    /// </summary>
    public static bool IsSupported(string path) => Matches(path, Extensions) || IsRaw(path);

    public static bool IsSupported(string path, bool includePngAndGif)
        => IsSupported(path) || includePngAndGif && IsOptional(path);

    public static string[] ExtensionsFor(bool includePngAndGif)
        => includePngAndGif ? [.. AllExtensions, .. OptionalExtensions] : [.. AllExtensions];

    private static bool Matches(string path, string[] extensions)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var ext = Path.GetExtension(path);
        // A path with no extension, or one ending in a dot, matches nothing. The comparison
        // ignores case, so ".NEF" matches.
        if (ext.Length == 0) return false;
        foreach (var candidate in extensions)
            if (ext.Equals(candidate, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
