using System.IO;

namespace DaldaVik.Conversion;

public static class StableFile
{
    /// <summary>
    /// Returns true once a file is readable and two consecutive samples have the same non-zero
    /// size. MTP/PTP downloads often appear in Explorer before they are complete.
    /// </summary>
    public static async Task<bool> WaitUntilStableAsync(
        string path, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var started = DateTime.UtcNow;
        long lastLength = -1;
        int stableReads = 0;

        // The check repeats every 150 ms, so a file is accepted no sooner than about 300 ms after
        // its size stops changing. False means the timeout passed first.
        while (DateTime.UtcNow - started < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (File.Exists(path))
                {
                    // FileShare.ReadWrite lets the file be opened while the writer still holds it,
                    // so the length can be sampled mid-copy.
                    using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    long length = stream.Length;
                    // A zero-length file never counts as stable, which keeps a freshly created
                    // empty file from being accepted.
                    if (length > 0 && length == lastLength)
                    {
                        if (++stableReads >= 2) return true;
                    }
                    else
                    {
                        stableReads = 0;
                        lastLength = length;
                    }
                }
                else
                {
                    stableReads = 0;
                    // When the file vanishes, the count starts over.
                    lastLength = -1;
                }
            }
            // IOException normally means a transfer/copy is still in progress. Keep waiting
            // only until the caller's bounded timeout instead of converting a partial JPEG.
            catch (IOException) { stableReads = 0; }
            catch (UnauthorizedAccessException) { stableReads = 0; }

            await Task.Delay(150, cancellationToken).ConfigureAwait(false);
        }
        return false;
    }
}
