using System.IO;
using DaldaVik.Settings;

namespace DaldaVik.Conversion;

/// <summary>
/// Drops the app's own output out of the batch before it is converted.
///
/// A file is left out when its format is not being converted, when it sits inside a folder
/// this app manages, when it was just written by this app, or when it is an optional PNG or
/// GIF whose folder still holds a source picture of the same name.
/// </summary>
public static class InputFilter
{
    /// <summary>
    /// Uses the process-wide RecentOutputs; the overload below takes its own instance, for example
    /// in tests.
    /// </summary>
    public static bool ShouldProcess(string path, bool includePngAndGif)
        => ShouldProcess(path, includePngAndGif, RecentOutputs.Shared);

    public static bool ShouldProcess(string path, bool includePngAndGif, RecentOutputs recent)
    {
        // The checks run cheapest first; only the optional-format check touches the disk, probing
        // for siblings.
        if (!SupportedFormats.IsSupported(path, includePngAndGif))
            return false;

        if (OutputFolders.IsInsideManagedFolder(path))
            return false;

        if (recent.Contains(path))
            return false;

        // A PNG or GIF next to a same-named source picture is treated as an earlier conversion and
        // is not read back in.
        if (SupportedFormats.IsOptional(path) && HasSourceSibling(path))
            return false;

        return true;
    }

    /// True when the folder holds a file with the same name in one of the supported formats.
    public static bool HasSourceSibling(string path)
    {
        try
        {
            // GetFullPath first, so a bare file name still yields a directory to probe.
            string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
            string stem = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(stem))
                return false;

            foreach (string extension in SupportedFormats.AllExtensions)
            {
                // Includes the optional extensions if AllExtensions lists them. Probing a.png can
                // then match a.png itself and skip it, which would be wrong for optional formats.
                if (File.Exists(Path.Combine(directory, stem + extension)))
                    return true;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A path the probe cannot even form has no sibling to find.
        }

        return false;
    }
}

/// <summary>
/// Whether a file really carries JPEG's magic number, as opposed to carrying its name.
///
/// A misnamed .jfif holding PNG or WebP bytes must not be copied byte for byte into a .jpg.
/// JPEG's first two bytes are FF D8; everything else goes through the decoder.
/// </summary>
public static class JpegSniffer
{
    public static bool IsJpeg(string path)
    {
        Span<byte> header = stackalloc byte[2];
        // FileShare.ReadWrite lets the sniff read a file another process still has open for
        // writing.
        using var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // A file shorter than two bytes is never JPEG.
        return file.Read(header) == 2 && header[0] == 0xFF && header[1] == 0xD8;
    }
}

/// <summary>
/// The seam the original file is removed through. It deletes the file by default and can be
/// replaced, for example in tests.
/// </summary>
public static class OriginalFileRemover
{
    /// <summary>
    /// Callers should expect this to throw on failure; TryDelete turns the exception into a
    /// warning.
    /// </summary>
    public static Action<string> Remove { get; set; } = File.Delete;
}

/// <summary>Where a converted file lands, relative to the picture it came from.</summary>
public static class OutputFolders
{
    public const string FolderName = "AllToJPG-Converted";
    /// <summary>
    /// Both the current and legacy one-folder names are the same string, so normalizing to the
    /// legacy name returns the current default.
    /// </summary>
    public const string LegacyOneFolderName = "AllToJPG-Converted";
    public const string OneFolderName = "AllToJPG";
    public const string JpegFolderName = "JPG";
    public const string PngFolderName = "PNG";
    public const string GifFolderName = "GIF";

    public const string JpegName = FolderName;
    public const string PngName = FolderName;
    public const string GifName = FolderName;

    public static string NormalizeOneFolderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return OneFolderName;
        var n = name.Trim();
        // Any name other than the legacy one is replaced by OneFolderName, so custom names are not
        // kept.
        if (n.Equals(LegacyOneFolderName, StringComparison.OrdinalIgnoreCase)) return LegacyOneFolderName;
        return OneFolderName;
    }

    public static string NameFor(OutputFormat format) => NameFor(format, SubfolderMode.OneFolder, FolderName);

    public static string NameFor(OutputFormat format, SubfolderMode mode, string? oneFolderName = null)
    {
        return mode switch
        {
            SubfolderMode.OneFolder => NormalizeOneFolderName(oneFolderName),
            SubfolderMode.ByFormat => format switch
            {
                OutputFormat.Png => PngFolderName,
                OutputFormat.Gif => GifFolderName,
                _ => JpegFolderName
            },
            _ => ""
        };
    }

    public static string DirectoryFor(string sourceFile, OutputFormat format) => Resolve(sourceFile, null, SubfolderMode.OneFolder, format, FolderName);

    public static string Resolve(string sourceFile, string? destination, bool useSubfolder) =>
        Resolve(sourceFile, destination, useSubfolder ? SubfolderMode.OneFolder : SubfolderMode.Off, OutputFormat.Jpeg, FolderName);

    public static string Resolve(string sourceFile, string? destination, SubfolderMode mode, OutputFormat format, string? oneFolderName = null)
    {
        string baseDir = BaseDirectory(sourceFile, destination);
        if (mode == SubfolderMode.Off) return baseDir;
        string name = NameFor(format, mode, oneFolderName);
        return string.IsNullOrEmpty(name) ? baseDir : Path.Combine(baseDir, name);
    }

    public static string BaseDirectory(string sourceFile, string? destination)
    {
        // With no destination set, output goes in the source's own folder; a bare file name
        // resolves against the working directory.
        return string.IsNullOrWhiteSpace(destination)
            ? Path.GetDirectoryName(Path.GetFullPath(sourceFile)) ?? "."
            : destination;
    }

    public static IReadOnlyList<string> PossibleDirectories(string sourceFile, string? destination, SubfolderMode mode, string? oneFolderName = null)
    {
        string baseDir = BaseDirectory(sourceFile, destination);
        // In Original mode no output folder exists apart from the source folder, so nothing is
        // treated as inside one.
        if (mode == SubfolderMode.Off) return Array.Empty<string>();
        if (mode == SubfolderMode.OneFolder) return new[] { Path.Combine(baseDir, NormalizeOneFolderName(oneFolderName)) };
        return new[] { Path.Combine(baseDir, JpegFolderName), Path.Combine(baseDir, PngFolderName), Path.Combine(baseDir, GifFolderName) };
    }

    public static bool IsInsideAnyOutputFolder(string path, string? destination, SubfolderMode mode, string? oneFolderName = null)
    {
        // An output folder sits beside its source, so the file's own folder stands in for the
        // source: with no destination the candidates are that folder's siblings.
        foreach (var candidate in PossibleDirectories(Path.GetDirectoryName(Path.GetFullPath(path)) ?? path, destination, mode, oneFolderName))
        {
            if (IsInsideDirectory(path, candidate)) return true;
        }
        return false;
    }

    public static string ExamplePath(string? destination, SubfolderMode mode, OutputFormat format, string? oneFolderName, int maxLongEdge, bool addSizeToFileName, string fileStem = "photo")
    {
        string ext = format switch { OutputFormat.Png => ".png", OutputFormat.Gif => ".gif", _ => ".jpg" };
        string file = OutputPathPlanner.FileBaseName(fileStem + ext, null, maxLongEdge, addSizeToFileName) + ext;
        // Without a destination, "…" stands for the source's folder in the displayed example.
        string baseDir = string.IsNullOrWhiteSpace(destination) ? "…" : destination!.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string dir = mode == SubfolderMode.Off ? baseDir : Path.Combine(baseDir, NameFor(format, mode, oneFolderName));
        return $"Example: {dir}{Path.DirectorySeparatorChar}{file}";
    }

    public static bool IsInsideDirectory(string path, string directory)
    {
        // The trailing separator stops a sibling like "JPG2" from matching the folder "JPG".
        string d = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(d, StringComparison.OrdinalIgnoreCase);
    }

    // The folder names this app writes into, now and under earlier names. Matching is by name,
    // not by path: the folder usually sits beside the original picture.
    private static readonly string[] LegacyNames =
    [
        "AllToJPG JPEG",
        "AllToJPG PNG",
        "AllToJPG GIF",
        "DaldaVik JPEG",
        "DaldaVik PNG",
        "DaldaVik GIF",
    ];

    private static readonly string[] OneFolderNames = [OneFolderName, LegacyOneFolderName];
    private static readonly string[] FormatFolderNames = [JpegFolderName, PngFolderName, GifFolderName];

    /// <summary>
    /// True when the folder name is one this app creates or created.
    /// </summary>
    public static bool IsManagedName(string? folderName)
    {
        if (folderName is null) return false;

        foreach (var name in OneFolderNames)
        {
            if (folderName.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        foreach (var name in FormatFolderNames)
        {
            if (folderName.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        foreach (var name in LegacyNames)
        {
            if (folderName.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// True when the stored path is, or sits anywhere under, a folder this app created.
    /// </summary>
    /// <remarks>
    /// Every parent level is checked rather than the leaf alone, so output written into a
    /// managed folder is never read back in as new input.
    /// </remarks>
    public static bool IsInsideManagedFolder(string path)
    {
        // Every parent folder is checked, not only the nearest.
        for (string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
             !string.IsNullOrEmpty(directory);
             directory = Path.GetDirectoryName(directory))
        {
            // Matching by name alone means any user folder called "JPG", "PNG" or "GIF" counts as
            // managed, and everything under it is skipped.
            if (IsManagedName(Path.GetFileName(directory)))
                return true;

            // A drive root is its own parent, and looping on that would never come back out.
            if (string.Equals(Path.GetDirectoryName(directory), directory, StringComparison.OrdinalIgnoreCase))
                break;
        }
        return false;
    }
}

/// <summary>
/// Builds the file name a conversion is written under, and decides whether a name still free
/// is actually taken by the same conversion already made.
///
/// Deliberately apart from ImageConverter, which is the part that needs an image pipeline:
/// this is pure path arithmetic, so the rule that has to hold in every mode — the original's
/// name is never the one that gets replaced — can be proved on its own, without ImageMagick.
/// </summary>
public static class OutputPathPlanner
{
    /// <summary>
    /// The name an output's files share, before its format extension is added.
    ///
    /// An explicit base name wins outright; otherwise the source's name is used. The size
    /// suffix is added to either one when asked for.
    /// </summary>
    public static string FileBaseName(string sourcePath, string? outputBaseName, int maxLongEdge, bool addSizeToFileName)
    {
        // An explicit base name is used as given, even when it is whitespace, in which case
        // "image" is used instead.
        string baseName = outputBaseName ?? Path.GetFileNameWithoutExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "image";

        if (addSizeToFileName && maxLongEdge > 0)
            baseName += "-" + maxLongEdge.ToString();
        return baseName;
    }

    /// <summary>
    /// The plain name a conversion would take in a folder, with no check on anything already
    /// there.
    /// </summary>
    public static string Canonical(string sourcePath, string directory, string extension)
    {
        // Creates the folder as a side effect, so the returned path's directory always exists.
        Directory.CreateDirectory(directory);
        string stem = Path.GetFileNameWithoutExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(stem)) stem = "image";
        return Path.Combine(directory, stem + extension);
    }

    /// <summary>
    /// The first free name for a new output, adding "-2", "-3" and so on when the plain name
    /// is taken or is the source itself.
    /// </summary>
    public static string Plan(string sourcePath, string directory, string extension)
    {
        Directory.CreateDirectory(directory);
        string stem = Path.GetFileNameWithoutExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(stem)) stem = "image";

        string candidate = Path.Combine(directory, stem + extension);
        if (IsFree(candidate, sourcePath)) return candidate;

        // Tries "-2" up to "-9999" before giving up.
        for (int n = 2; n < 10000; n++)
        {
            candidate = Path.Combine(directory, $"{stem}-{n}{extension}");
            if (IsFree(candidate, sourcePath)) return candidate;
        }

        // The caller owns the failure: a throw here becomes a failed file rather than a
        // silently clobbered one.
        throw new IOException("Could not find a free file name next to the original.");
    }

    /// <remarks>
    /// <paramref name="baseName"/> and <paramref name="reconvertExisting"/> decide what happens
    /// to a name that is already taken. A previous output at least as new as the source counts
    /// as this picture already converted, so the batch never reconverts an unchanged picture;
    /// the reconvert flag is how somebody asks for it anyway.
    /// </remarks>
    public static string ResolveForWrite(
        string sourcePath,
        string directory,
        string extension,
        out bool alreadyConverted,
        string? baseName = null,
        bool reconvertExisting = false,
        bool? skipExisting = null)
    {
        alreadyConverted = false;
        Directory.CreateDirectory(directory);

        string stem = baseName ?? Path.GetFileNameWithoutExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(stem)) stem = "image";
        // Unless told otherwise, earlier outputs are recognised only when the name comes from the
        // source, since a custom name may belong to something else.
        bool convertedHere = skipExisting ?? baseName is null;

        // An unreadable timestamp must not skip anything: MaxValue fails every newer-output test,
        // so a file that cannot be checked is allowed through to the decoder to complain.
        DateTime sourceTime = File.Exists(sourcePath) ? File.GetLastWriteTimeUtc(sourcePath) : DateTime.MaxValue;

        for (int n = 1; n < 10000; n++)
        {
            string candidate = Path.Combine(directory, n == 1 ? stem + extension : $"{stem}-{n}{extension}");
            // The source's own name is never handed out, even when both extensions and folders
            // match.
            if (SamePath(candidate, sourcePath))
                continue;

            if (!File.Exists(candidate))
                return candidate;

            // Unless a reconvert was asked for, an existing output at least as new as the
            // source is this picture's earlier conversion.
            if (!reconvertExisting && convertedHere)
            {
                // Equal timestamps count as already converted; an older output is skipped, moving
                // on to the next numbered name.
                bool newerThanSource = File.GetLastWriteTimeUtc(candidate) >= sourceTime;
                if (newerThanSource)
                {
                    alreadyConverted = true;
                    return candidate;
                }
            }
        }

        // Reached after 9,999 taken names; the conversion then fails as a retryable I/O error.
        throw new IOException("Could not find a free file name for the converted picture.");
    }

    /// <summary>
    /// Case-insensitive comparison on every platform, so two names differing only by case count as
    /// the same file.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static bool IsFree(string candidate, string sourcePath)
    {
        string full = Path.GetFullPath(candidate);

        // Converting into place over the original must never happen — it has to read as
        // taken, case and all.
        if (full.Equals(Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase))
            return false;

        return !File.Exists(full);
    }
}
