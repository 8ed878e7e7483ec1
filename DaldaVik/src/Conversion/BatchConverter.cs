namespace DaldaVik.Conversion;

/// <summary>
/// Converts files one at a time on the calling thread, reporting progress before and after each
/// file; the file list is always closed on exit, so a producer's later TryAdd returns false.
/// </summary>
public static class BatchConverter
{
    /// <summary>
    /// Converts a fixed file list sequentially.
    /// </summary>
    public static BatchResult Run(
        IReadOnlyList<string> files,
        Func<string, CancellationToken, ConversionResult> convert,
        IProgress<BatchProgress> progress,
        CancellationToken cancellationToken)
        => Run(new BatchFileList(files), convert, progress, cancellationToken);

    /// <summary>
    /// Converts a live list: files added to <paramref name="files"/> while the run is
    /// going are picked up as well. Keep adding until you call
    /// <see cref="BatchFileList.Complete"/>; the total is re-reported (and therefore
    /// grows) as files are added.
    /// </summary>
    public static BatchResult Run(
        BatchFileList files,
        Func<string, CancellationToken, ConversionResult> convert,
        IProgress<BatchProgress> progress,
        CancellationToken cancellationToken)
    {
        // progress.Completed grows by one for every file taken (success, skip or
        // failure alike), and Converted only counts files whose result is countable.
        var completed = 0;
        var converted = 0;
        var failed = 0;

        try
        {
            // TryTake may block waiting for more files when the list is kept open; a cancelled
            // token then throws out of the wait and is caught below.
            while (files.TryTake(cancellationToken, out var path))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Count is read again on each report because a live list can grow between files,
                // so the total may rise mid-run.
                progress.Report(new BatchProgress(completed, files.Count, Path.GetFileName(path)));
                var result = convert(path, cancellationToken);
                // Countable is decided by the converter; a result can be neither countable nor
                // failed, such as a missing source or a cancelled one.
                if (result.Countable)
                {
                    converted++;
                }
                else if (!result.Success && !result.Missing && !result.Cancelled)
                {
                    failed++;
                }

                completed++;
                progress.Report(new BatchProgress(completed, files.Count, null));

                // A converter that reports cancellation ends the run at once even if the token was
                // never signalled, and the file just finished is still counted in Completed.
                if (result.Cancelled)
                {
                    return new BatchResult(converted, failed, files.Count, true);
                }
            }

            // Running out of files while the token is already signalled is still reported as
            // cancelled.
            return new BatchResult(converted, failed, files.Count, cancellationToken.IsCancellationRequested);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new BatchResult(converted, failed, files.Count, true);
        }
        finally
        {
            // Closing here makes producers see TryAdd return false once the run has ended, rather
            // than queueing files nobody will take.
            files.Complete();
        }
    }
}

/// <summary>
/// A thread-safe, ordered file list a batch run consumes. <see cref="TryAdd"/> may be
/// called — from any thread — while the run is already going, so files dropped later
/// join the running batch without waiting for it to finish.
/// </summary>
public sealed class BatchFileList
{
    private readonly object _gate = new();
    private readonly List<string> _files = [];
    /// <summary>
    /// Duplicates are detected case-insensitively, so "A.jpg" and "a.jpg" are treated as one file.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    private readonly bool _keepOpen;
    private bool _closed;
    /// <summary>
    /// Position of the next file to hand out; entries before it are never revisited, so the list
    /// only grows.
    /// </summary>
    private int _index;

    public BatchFileList(IEnumerable<string> files, bool keepOpen = false)
    {
        _keepOpen = keepOpen;
        foreach (var file in files)
        {
            TryAdd(file);
        }
    }

    public int Count
    {
        get { lock (_gate) { return _files.Count; } }
    }

    /// <summary>True while the list is still open (a path already in the list is not
    /// added twice); false when the list is closed.</summary>
    public bool TryAdd(string path)
    {
        lock (_gate)
        {
            if (_closed)
            {
                return false;
            }

            if (_seen.Add(path))
            {
                _files.Add(path);
            }

            // Pulses even when the path was a duplicate, which only wakes a waiting taker to
            // recheck and wait again.
            Monitor.PulseAll(_gate);
            return true;
        }
    }

    /// <summary>Signal that no more files will be added.</summary>
    public void Complete()
    {
        lock (_gate)
        {
            _closed = true;
            Monitor.PulseAll(_gate);
        }
    }

    // Next path, waiting for a producer while the queue is empty, still open and
    // keep-open is on; false once nothing is left and the list is closed or not
    // kept open. A cancelled token throws while waiting.
    internal bool TryTake(CancellationToken token, out string file)
    {
        lock (_gate)
        {
            // Without keep-open an empty queue ends the run immediately instead of waiting for
            // producers.
            while (_index == _files.Count && !_closed && _keepOpen)
            {
                token.ThrowIfCancellationRequested();
                // The 50 ms timeout lets the loop recheck the token, since Monitor.Wait does not
                // observe cancellation by itself.
                Monitor.Wait(_gate, 50);
            }

            if (_index < _files.Count)
            {
                file = _files[_index++];
                return true;
            }

            // Closing on the first empty take means files added afterwards are refused, so none
            // can be left unprocessed.
            _closed = true;
            file = string.Empty;
            return false;
        }
    }
}

public sealed record BatchProgress(int Completed, int Total, string? CurrentFile)
{
    /// <summary>
    /// The 100L multiply avoids int overflow and the division truncates, e.g. 2 of 3 gives 66, not
    /// 67.
    /// </summary>
    public int Percentage => Total == 0 ? 0 : (int)(100L * Completed / Total);

    public override string ToString()
    {
        return $"Converting {Completed} / {Total} ({Percentage}%)";
    }
}

public sealed record BatchResult(int Converted, int Failed, int Total, bool Cancelled)
{
    /// <summary>A one-line summary.</summary>
    public override string ToString()
    {
        if (Cancelled)
        {
            return $"Cancelled: {Converted} of {Total} converted.";
        }

        return $"Converted {Converted} file(s)." + (Failed > 0 ? $" {Failed} failed — see the log." : "");
    }
}
