using System.Text.Json;
using System.Text.Json.Serialization;
using DaldaVik.Conversion;

namespace DaldaVik.Settings;

/// <summary>app's own preferences; out-of-range values are clamped by <see cref="Normalized"/>.</summary>
public sealed class AppSettings
{
    public OutputFormat PreferredFormat { get; set; }

    public bool DeleteOriginal { get; set; }

    public ClipboardMode ClipboardMode { get; set; }

    public bool WatchDownloads { get; set; } = true;

    public List<string> ExtraFolders { get; set; } = new();

    public int JpegQuality { get; set; } = 90;

    public bool PreserveAnimation { get; set; } = true;

    public bool ShowNotifications { get; set; } = true;

    public bool WatchingEnabled { get; set; } = true;

    public bool PreviewRawBeforeConverting { get; set; } = true;

    public string DestinationFolder { get; set; } = "";

    public bool FixJfifExtension { get; set; }

    public bool StartWithWindows { get; set; }

    /// <summary>where converted files go (Off / AllToJPG folder / JPG+PNG folders).</summary>
    public SubfolderMode SubfolderMode { get; set; }

    /// <summary>editable folder name for <see cref="SubfolderMode.OneFolder"/>. Default "AllToJPG".</summary>
    public string OneFolderName { get; set; } = "AllToJPG";

    /// <summary>legacy migration: true for OneFolder or ByFormat, false when Off. Kept in JSON so old installs can migrate.</summary>
    public bool UseConvertedSubfolder { get; set; }

    /// <summary>optional " 2000x1500" in the filename — off by default, no reason to change existing names.</summary>
    public bool AddSizeToFileName { get; set; }

    /// <summary>PNG/GIF drops onto JPG mode: off = skip, on = convert.</summary>
    public bool ConvertPngAndGif { get; set; }

    /// <summary>resize cap for converted output. 0 = keep original size.</summary>
    public static readonly int[] AllowedLongEdges = { 0, 1920, 2560, 3840 };
    public int MaxLongEdge { get; set; }

    /// <summary>strip GPS EXIF on converted output (never touches the original).</summary>
    public bool RemoveGps { get; set; }

    /// <summary>whether the Downloads consent question was already asked.</summary>
    public bool DownloadsConsentAsked { get; set; }

    /// <summary>enables the startup update check; "Check for updates" button bypasses it but keeps the 24h cadence.</summary>
    public bool AutoCheckUpdates { get; set; } = true;

    /// <summary>when the last update check ran (UTC) — for the startup 24h gate.</summary>
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }

    /// <summary>normalizes out-of-range values (file-edit guard — clamp, never crash).</summary>
    public AppSettings Normalized()
    {
        // Quality outside 1..100, for example 0 or 150, becomes 1 or 100.
        JpegQuality = Math.Clamp(JpegQuality, 1, 100);
        // copy folders: drop blanks, trim, drop dupes — paths may not exist right now, that's fine
        ExtraFolders = ExtraFolders
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Select(folder => folder.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Only trimmed; an empty value stays empty.
        DestinationFolder = DestinationFolder.Trim();
        // Any edge not in AllowedLongEdges, such as 2000, falls back to 0, which keeps the
        // original size.
        if (Array.IndexOf(AllowedLongEdges, MaxLongEdge) < 0)
            MaxLongEdge = 0;
        // Catches enum values written as numbers that are not one of the three modes.
        if (SubfolderMode is not (SubfolderMode.Off or SubfolderMode.OneFolder or SubfolderMode.ByFormat))
            SubfolderMode = SubfolderMode.Off;
        OneFolderName = OutputFolders.NormalizeOneFolderName(OneFolderName);
        // Always derived from SubfolderMode so the legacy flag never disagrees with it after
        // saving.
        UseConvertedSubfolder = SubfolderMode != SubfolderMode.Off;
        // AutoCheckUpdates has no clamp — any bool is fine
        return this;
    }

    /// <summary>load-time migration: old settings.json had only UseConvertedSubfolder. True → AllToJPG folder (no clutter next to photos), false → next-to-original.</summary>
    public AppSettings ApplyLoadedJson(bool hasSubfolderMode, bool hasUseConvertedSubfolder)
    {
        if (!hasSubfolderMode)
        {
            // A file missing both keys is treated as legacy true and gets the AllToJPG-Converted
            // folder.
            bool legacy = hasUseConvertedSubfolder ? UseConvertedSubfolder : true;
            SubfolderMode = legacy ? SubfolderMode.OneFolder : SubfolderMode.Off;
            OneFolderName = legacy ? "AllToJPG-Converted" : "AllToJPG";
            UseConvertedSubfolder = legacy;
        }
        else if (SubfolderMode == SubfolderMode.OneFolder && string.IsNullOrWhiteSpace(OneFolderName))
        {
            OneFolderName = "AllToJPG";
        }

        // Migration runs first so Normalized clamps the migrated values too.
        return Normalized();
    }
}

/// <summary>resize presets: long-edge cap and its label (0 = keep original size).</summary>
public static class ResizeOptions
{
    public static readonly (int MaxLongEdge, string Label)[] Choices =
    {
        (0, "Keep original size"),
        (1920, "Max 1920 px on the long edge"),
        (2560, "Max 2560 px on the long edge"),
        (3840, "Max 3840 px on the long edge"),
    };

    /// <summary>
    /// Same rule as Normalized: edges outside the allowed list become 0.
    /// </summary>
    public static int Normalize(int edge) => Array.IndexOf(AppSettings.AllowedLongEdges, edge) >= 0 ? edge : 0;
}

/// <summary>subfolder choices for the settings combo — Off / AllToJPG / By format.</summary>
public static class SubfolderOptions
{
    public static readonly (SubfolderMode Mode, string Label)[] Choices =
    {
        (SubfolderMode.Off, "Off (next to original)"),
        (SubfolderMode.OneFolder, "One folder (AllToJPG)"),
        (SubfolderMode.ByFormat, "By format (JPG / PNG)"),
    };

    public static int IndexOf(SubfolderMode mode)
    {
        var index = Array.FindIndex(Choices, c => c.Mode == mode);
        // Unknown modes map to index 0, the Off entry.
        return Math.Max(0, index);
    }

    /// <summary>
    /// Out-of-range indexes, including -1 from an empty selection, clamp to the first or last
    /// choice.
    /// </summary>
    public static SubfolderMode ModeAt(int selectedIndex) =>
        Choices[Math.Clamp(selectedIndex, 0, Choices.Length - 1)].Mode;

    /// <summary>
    /// when the user picks "One folder" from another mode, the default folder name is used; staying in
    /// "One folder" keeps their previous folder name (normalized).
    /// when they pick a non-onefolder mode, the text box value is irrelevant — caller just doesnt save it.
    /// </summary>
    public static string OneFolderNameForChoice(SubfolderMode previousMode, string previousName, SubfolderMode nextMode) =>
        nextMode == SubfolderMode.OneFolder
            ? (previousMode == SubfolderMode.OneFolder
                ? OutputFolders.NormalizeOneFolderName(previousName)
                : "AllToJPG")
            : previousName;
}
