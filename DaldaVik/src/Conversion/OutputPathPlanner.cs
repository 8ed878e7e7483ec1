using System.IO;

namespace DaldaVik.Conversion;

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
