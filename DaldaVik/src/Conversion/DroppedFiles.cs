namespace DaldaVik.Conversion;

using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Turns what the user handed the app — files dropped on the window or on the
/// icon, or passed on the command line — into the image files to convert.
/// Folders are walked recursively: that is how a whole export folder gets
/// converted in one go.
/// </summary>
public static class DroppedFiles
{
    public static IReadOnlyList<string> Collect(IEnumerable<string> paths) => Collect(paths, includePngAndGif: false);

    public static IReadOnlyList<string> Collect(IEnumerable<string> paths, bool includePngAndGif)
    {
        // Kept in first-seen order so the batch converts files in the order they were given.
        var found = new List<string>();
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            // A path that is neither an existing folder nor passes the input filter is silently
            // dropped.
            if (Directory.Exists(path))
            {
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    Add(found, file, includePngAndGif);
                }

                continue;
            }

            Add(found, path, includePngAndGif);
        }

        return found;
    }

    private static void Add(List<string> found, string file, bool includePngAndGif)
    {
        // The duplicate check is a linear scan, so a very large folder costs quadratic time;
        // matching ignores case.
        if (InputFilter.ShouldProcess(file, includePngAndGif) && !found.Contains(file, StringComparer.OrdinalIgnoreCase))
        {
            found.Add(file);
        }
    }
}
