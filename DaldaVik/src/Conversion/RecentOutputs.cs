using System.Collections.Concurrent;

namespace DaldaVik.Conversion;

/// <summary>
/// Converter writes are remembered briefly by normalized output path.
/// </summary>
public sealed class RecentOutputs
{
    /// <summary>
    /// One instance per process. An entry older than 30 minutes no longer counts.
    /// </summary>
    public static RecentOutputs Shared { get; } = new(TimeSpan.FromMinutes(30));

    private readonly TimeSpan _window;
    private readonly Func<DateTime> _clock;
    private readonly ConcurrentDictionary<string, DateTime> _written =
        new(StringComparer.OrdinalIgnoreCase);

    public RecentOutputs(TimeSpan window, Func<DateTime>? clock = null)
    {
        _window = window;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public void Remember(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // The key is the full path, so relative and absolute spellings of the same file match.
        _written[Normalize(path)] = _clock();

        // Files are added steadily; keep this session set bounded without a sweeper thread.
        if (_written.Count > 512) Prune();
    }

    public bool Contains(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var key = Normalize(path);
        if (_written.TryGetValue(key, out var at))
        {
            // An expired entry is removed lazily when it is looked up, unless it was renewed since.
            if (_clock() - at <= _window) return true;
            ((ICollection<KeyValuePair<string, DateTime>>)_written).Remove(new KeyValuePair<string, DateTime>(key, at));
        }
        return false;
    }

    private void Prune()
    {
        DateTime now = _clock();
        foreach (var entry in _written)
        {
            if (now - entry.Value > _window) ((ICollection<KeyValuePair<string, DateTime>>)_written).Remove(entry);
        }
    }

    private static string Normalize(string path)
    {
        // A path that GetFullPath rejects is still used as written, so Remember and Contains never
        // throw.
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }
}
