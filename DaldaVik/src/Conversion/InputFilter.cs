using System.IO;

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
