using System.IO;

namespace DaldaVik.Conversion;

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
