using System.IO;
using DaldaVik.Settings;

namespace DaldaVik.Conversion;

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
