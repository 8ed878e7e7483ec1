/*
 * Watches a set of folders for files that appear in them and passes each accepted file to a
 * callback once its writes have settled. Restart rebuilds the watchers from the folder list
 * supplied at construction. Each event goes through Queue, which filters the path, drops it if the
 * same path is already being processed, and waits in the background before calling the callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using DaldaVik.Conversion;

namespace DaldaVik.App;

// Watches only the folders the caller supplies, without subfolders. Created and
// renamed-in files are picked up; there is no content scanning loop. Each file
// waits for exclusive access before it is handed on.
internal sealed class DownloadWatchService : IDisposable
{
    /// <summary>
    /// Read again on every Restart, so a changed folder list takes effect by calling Restart.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _folders;
    private readonly Func<string, System.Threading.Tasks.Task> _onFile;
    private readonly Func<string, bool> _accept;
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Paths currently waiting or being processed, compared without regard to case. A Created event
    /// followed by a Renamed event for the same path starts only one task.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _inflight = new(StringComparer.OrdinalIgnoreCase);

    public DownloadWatchService(Func<IReadOnlyList<string>> folders,
        Func<string, System.Threading.Tasks.Task> onFile,
        Func<string, bool>? accept = null)
    {
        _folders = folders;
        _onFile = onFile;
        // The default filter accepts only supported image formats and skips files inside the app's
        // managed output folders.
        _accept = accept ?? (path => SupportedFormats.IsSupported(path)
            && !OutputFolders.IsInsideManagedFolder(path));
    }

    public void Restart(bool enabled)
    {
        // Existing watchers are always torn down first, so repeated calls never stack up duplicate
        // watchers.
        Stop();
        if (!enabled) return;
        foreach (string folder in _folders())
        {
            // Folders that do not exist at restart time are skipped silently and are not watched
            // until the next Restart.
            if (!Directory.Exists(folder)) continue;
            var watcher = new FileSystemWatcher(folder)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };
            watcher.Created += (_, args) => Queue(args.FullPath);
            watcher.Renamed += (_, args) => Queue(args.FullPath);
            _watchers.Add(watcher);
        }
    }

    public void Dispose() => Stop();

    private void Stop()
    {
        foreach (FileSystemWatcher watcher in _watchers)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
        _watchers.Clear();
    }

    private void Queue(string path)
    {
        // TryAdd fails for a path already in flight, so duplicate events are dropped instead of
        // queued.
        if (!_accept(path) || !_inflight.TryAdd(path, 0)) return;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            // The callback runs only if the file settles within two minutes. Errors are swallowed,
            // and the path always leaves the in-flight set, so a later event for it can queue
            // again.
            try { if (await StableFile.WaitUntilStableAsync(path, TimeSpan.FromMinutes(2), CancellationToken.None).ConfigureAwait(false)) await _onFile(path).ConfigureAwait(false); }
            catch (Exception) { }
            finally { _inflight.TryRemove(path, out _); }
        });
    }
}
