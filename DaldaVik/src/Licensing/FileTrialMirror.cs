namespace DaldaVik.Licensing;

/// <summary>
/// A second copy of the trial record at an explicit path.
/// </summary>
public sealed class FileTrialMirror : ITrialMirror
{
    private readonly string _path;

    public FileTrialMirror(string path)
    {
        _path = path;
    }

    public string? Read()
    {
        try
        {
            // An unreadable file counts the same as a missing one; callers get null in both cases.
            return File.Exists(_path) ? File.ReadAllText(_path) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public void Write(string json)
    {
        var directory = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, so nothing is created for it.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Write then rename: a run killed mid-write must not corrupt the copy
        // that the next one reads.
        var temporary = _path + ".tmp";
        // The temporary file sits beside the target so the move is a rename within one directory.
        File.WriteAllText(temporary, json);
        File.Move(temporary, _path, overwrite: true);
    }
}
