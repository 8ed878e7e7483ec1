namespace DaldaVik.Conversion;

using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Decides which folders a watcher should watch: Downloads (only once watching
/// it is on and the user has been asked for consent) plus the user's extra
/// folders.
/// </summary>
public static class FolderSelection
{
    public static IReadOnlyList<string> Resolve(DaldaVik.Settings.AppSettings settings, string? downloadsPath)
    {
        var folders = new List<string>();

        // Downloads is added only when watching is on, consent has been asked, and a path is
        // known.
        if (settings.WatchDownloads && settings.DownloadsConsentAsked && !string.IsNullOrWhiteSpace(downloadsPath))
        {
            folders.Add(Path.GetFullPath(downloadsPath));
        }

        foreach (var folder in settings.ExtraFolders)
        {
            if (!string.IsNullOrWhiteSpace(folder))
            {
                // Full paths are used so that relative and absolute spellings of one folder
                // compare equal in the distinct step below.
                folders.Add(Path.GetFullPath(folder.Trim()));
            }
        }

        // Case-insensitive duplicates are dropped — watching both would convert
        // every file twice.
        return folders
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
