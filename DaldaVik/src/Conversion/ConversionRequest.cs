namespace DaldaVik.Conversion;

public sealed class ConversionRequest
{
    public required string SourcePath { get; init; }

    public OutputFormat PreferredFormat { get; init; }

    public int JpegQuality { get; init; } = 90;

    /// <summary>
    /// When true (the default), an animated source keeps its animation.
    /// </summary>
    public bool PreserveAnimation { get; init; } = true;

    public bool DeleteOriginal { get; init; }

    public bool UseConvertedSubfolder { get; init; } = true;

    public string? DestinationDirectory { get; init; }

    public DaldaVik.Settings.SubfolderMode? SubfolderMode { get; init; }

    public string? OneFolderName { get; init; }

    public bool IncludePngAndGif { get; init; }

    public int MaxLongEdge { get; init; }

    public bool AddSizeToFileName { get; init; }

    public bool RemoveGps { get; init; }

    public bool ReconvertExisting { get; init; }

    /// <summary>
    /// The file name, without its extension, that the output should be based on.
    /// </summary>
    public string? OutputBaseName { get; init; }

    /// <summary>
    /// An explicit SubfolderMode wins; otherwise the older bool maps true to OneFolder and false to
    /// Off.
    /// </summary>
    public DaldaVik.Settings.SubfolderMode EffectiveSubfolderMode =>
        SubfolderMode ?? (UseConvertedSubfolder ? DaldaVik.Settings.SubfolderMode.OneFolder : DaldaVik.Settings.SubfolderMode.Off);

    /// <summary>
    /// The default folder name depends on which setting was used, so callers of the older bool keep
    /// the "-Converted" suffix while an explicit mode gets the shorter name.
    /// </summary>
    public string EffectiveOneFolderName =>
        string.IsNullOrWhiteSpace(OneFolderName)
            ? (SubfolderMode is not null || !UseConvertedSubfolder ? "AllToJPG" : "AllToJPG-Converted")
            : OutputFolders.NormalizeOneFolderName(OneFolderName);

    /// <summary>The folder this source's output belongs in — which depends on its format.</summary>
    public string OutputDirectory(OutputFormat format) =>
        OutputFolders.Resolve(SourcePath, DestinationDirectory, EffectiveSubfolderMode, format, EffectiveOneFolderName);

    /// <summary>
    /// The file name (without extension) a conversion will use for this source.
    /// </summary>
    public string PlannedBaseName =>
        OutputPathPlanner.FileBaseName(
            SourcePath,
            OutputBaseName,
            MaxLongEdge,
            AddSizeToFileName && MaxLongEdge > 0);
}
