namespace DaldaVik.Platform;

/// <summary>
/// "Reveal converted files" after a drag/explorer conversion: valid output path → select that file;
/// otherwise, when the output's folder still exists → open that folder.
/// </summary>
public static class RevealTarget
{
    public static (RevealKind Kind, string? Path) Resolve(string? outputPath)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
            return (RevealKind.None, null);
        // GetFullPath turns a relative path into the absolute one explorer's /select needs.
        if (System.IO.File.Exists(outputPath))
            return (RevealKind.SelectFile, System.IO.Path.GetFullPath(outputPath));
        // When the file is gone its folder is opened instead; a missing folder gives None.
        var folder = System.IO.Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(folder) && System.IO.Directory.Exists(folder))
            return (RevealKind.OpenFolder, System.IO.Path.GetFullPath(folder));
        return (RevealKind.None, null);
    }

    /// <summary>the explorer.exe argument: <c>/select,"path"</c> or a bare quoted folder.</summary>
    public static string ExplorerArguments(RevealKind kind, string path) =>
        kind == RevealKind.SelectFile ? "/select,\"" + path + "\"" : "\"" + path + "\"";
}
