using DaldaVik.Settings;

namespace DaldaVik.Conversion;

public enum RawSessionAction { ShowPrompt, ConvertCurrent, FinishPass, Wait, Done }

/// <summary>
/// State for one continuous user action that may return several RAW jobs: a multi-file
/// submenu command, or a short burst of separate commands.
/// </summary>
public sealed class RawSession
{
    /// <summary>
    /// Paths keep their insertion order, and Index walks through them. _seen rejects repeats
    /// case-insensitively.
    /// </summary>
    private readonly List<(string Path, OutputFormat? Format)> _files = [];
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<DateTimeOffset> _now;
    private DateTimeOffset _activity;
    private bool _ended;

    public int Index { get; private set; }
    public int Count => _files.Count;

    /// <summary>Once the photographer chooses "apply to all", later files convert
    /// automatically with the stored format/quality.</summary>
    public bool ApplyAll { get; private set; }
    public bool CancelAll { get; private set; }

    public OutputFormat? StickyFormat { get; private set; }
    /// <summary>
    /// A decision made earlier in the session overrides the file's own format, which in turn
    /// overrides the fallback. Call this only while Index &lt; Count.
    /// </summary>
    public OutputFormat InitialFormat(OutputFormat fallback)
        => StickyFormat ?? _files[Index].Format ?? fallback;

    public RawSession(Func<DateTimeOffset>? now = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow);
        Touch();
    }

    public void Touch() => _activity = _now();

    /// <summary>Adds a selected file, starting a fresh session when the previous one has
    /// ended. A path already in the session is ignored.</summary>
    public void Add(string path, OutputFormat? format = null)
    {
        // Adding after End starts a new session, so stale choices such as apply-all or cancel
        // never carry over to a new command.
        if (_ended)
        {
            _files.Clear();
            _seen.Clear();
            Index = 0;
            ApplyAll = false;
            CancelAll = false;
            StickyFormat = null;
            Quality = 0;
            MaxLongEdge = null;
            RemoveGps = null;
            _ended = false;
        }

        Touch();
        if (_seen.Add(path)) _files.Add((path, format));
    }

    /// <summary>Records the chosen format and quality. Apply-all and cancel-all stay set
    /// once chosen.</summary>
    public void Decide(OutputFormat format, int quality, bool applyAll = false, bool cancelAll = false)
    {
        StickyFormat = format;
        Quality = quality;
        ApplyAll |= applyAll;
        // The flags only ever turn on within a session. A later Decide with false cannot clear
        // them.
        CancelAll |= cancelAll;           // cancel wins over a simultaneous Apply or an
                                           // earlier decision recorded for this command
        Touch();
    }

    public int? MaxLongEdge { get; private set; }

    public int InitialMaxLongEdge(int fallback)
    {
        int value = MaxLongEdge ?? fallback;
        return ResizeOptions.Normalize(value);
    }

    public bool? RemoveGps { get; private set; }
    public bool InitialRemoveGps(bool fallback) => RemoveGps ?? fallback;

    public void Decide(
        OutputFormat format,
        int quality,
        int maxLongEdge,
        bool removeGps,
        bool applyAll = false,
        bool cancelAll = false)
    {
        Decide(format, quality, applyAll, cancelAll);
        // The stored value is normalized once here, so later readers get the same clamped value.
        MaxLongEdge = ResizeOptions.Normalize(maxLongEdge);
        RemoveGps = removeGps;
    }

    public void Cancel()
    {
        if (CancelAll) return;
        CancelAll = true;
        Touch();
    }

    public int Quality { get; private set; }
    /// <summary>
    /// Valid only while Index &lt; Count. Calling it after the last Advance throws.
    /// </summary>
    public string Path => _files[Index].Path;

    public void Advance() => Index++;

    /// <summary>
    /// 3000 ms of inactivity after the last Touch ends the session. Any Add, Decide or Cancel
    /// restarts that wait.
    /// </summary>
    public bool GraceElapsed =>
        _now() - _activity >= TimeSpan.FromMilliseconds(3000);

    public RawSessionAction NextAction(bool busy = false)
    {
        if (Index < Count)
        {
            if (CancelAll) return RawSessionAction.FinishPass;
            return ApplyAll ? RawSessionAction.ConvertCurrent : RawSessionAction.ShowPrompt;
        }

        // At the end of the queue, linger briefly for another RAW command.
        if (busy || !GraceElapsed) return RawSessionAction.Wait;
        _ended = true;
        return RawSessionAction.Done;
    }
}
