using System.Collections.Concurrent;
using System.Diagnostics;
using DaldaVik.Conversion;
using DaldaVik.Licensing;
using DaldaVik.Platform;
using DaldaVik.Settings;
using DaldaVik.Time;
using ImageConverter = DaldaVik.Conversion.ImageConverter;

namespace DaldaVik.App;

/// <summary>
/// Application services. The tray UI and the Explorer handlers both go
/// through this one class so they always agree on settings and licences.
/// </summary>
internal sealed class AppHost : IDisposable
{
    public const string OpenFolderHint = " Click to open folder.";

    private readonly JsonAppStore _store;
    private readonly EntitlementService _licenses;
    private readonly IRegistry _registry;
    private readonly ImageConverter _converter = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, DateTimeOffset> _recent = new(StringComparer.OrdinalIgnoreCase);
    private readonly DownloadWatchService _watcher;
    private readonly ConcurrentQueue<RawJob> _rawQueue = new();
    private readonly object _batchGate = new();
    private int _rawPump;
    private bool _headlessRawBatch;
    private int _batchRunning;
    private int _batchFailures;
    private int _batchCancelRequested;
    private CancellationTokenSource? _batchCancellation;
    private BatchProgress _currentProgress = new(0, 0, null);
    private bool _licenseNoticeShown;
    private static MemoryStream? _iconStream;
    private string? _lastBatchOutput;

    private AppHost(string root, JsonAppStore store, EntitlementService licenses,
        IRegistry registry, bool firstRun)
    {
        Root = root;
        _store = store;
        _licenses = licenses;
        _registry = registry;
        FirstRun = firstRun;
        Settings = store.LoadSettings();
        AppIcon = LoadIcon();
        // The executable path falls back through the process path, the main module and then the
        // WinForms path, and it is used for both context-menu and startup registration.
        ExePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? Application.ExecutablePath;
        // Watch the resolved downloads folder unless an explicit one is configured.
        _watcher = new DownloadWatchService(WatchedFolders, OnWatchedFileAsync,
            path => InputFilter.ShouldProcess(path, Settings.ConvertPngAndGif));
        // The offline licence state is loaded at construction, so Entitlement is meaningful before
        // any online refresh.
        _licenses.LoadOffline();
    }

    /// <summary>
    /// Builds the store, licence service and registry access for <paramref name="root"/>.
    /// On a first run the startup setting follows any existing startup registration.
    /// </summary>
    public static AppHost Create(string root, bool startWatcher)
    {
        Directory.CreateDirectory(root);
        var machineId = JsonAppStore.LoadOrCreateMachineId(root);
        var trialKey = TrialBinding.Key();
        var store = new JsonAppStore(root, machineId, new RegistryTrialMirror(), new DpapiProtector(),
            string.IsNullOrEmpty(trialKey) ? null : trialKey, new FileTrialMirror(TrialBinding.MarkerPath()));
        var firstRun = !File.Exists(store.SettingsPath);
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("AllToJPG/1.1.10");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        var licenses = new EntitlementService(store, LicenseProviders.CreateDefault(http), new SystemClock());
        var host = new AppHost(root, store, licenses, new WindowsRegistryStore(), firstRun);
        if (firstRun)
        {
            // On first run only, an existing startup entry for this executable turns the setting
            // on, so saving the settings does not remove that registration.
            if (StartupRegistration.IsRegisteredFor(host._registry, host.ExePath))
                host.Settings.StartWithWindows = true;
            store.SaveSettings(host.Settings);
        }
        if (startWatcher) host.ApplyIntegrations();
        return host;
    }

    public string Root { get; }
    public string ExePath { get; }
    public AppSettings Settings { get; private set; }
    public Entitlement Entitlement => _licenses.Current;
    public Icon AppIcon { get; }
    public bool FirstRun { get; }

    /// <summary>
    /// Shows the RAW preview and returns the user's choice for that file.
    /// Injected by the UI because the preview is a dialog.
    /// Optional: without it every RAW file is converted with the current settings.
    /// </summary>
    public Func<string, Func<CancellationToken, RawPreview>, int, int, OutputFormat, int, bool, RawPreviewDecision>? PreviewRaw { get; set; }

    /// <summary>
    /// Converts the current RAW preview session. RawSession owns the queue and
    /// menu state; this callback just performs one complete requested pass.
    /// </summary>
    public Func<BatchFileList, OutputFormat, int, int, bool, Action?, bool>? ConvertRawBatch { get; set; }

    public bool IsConverting => Volatile.Read(ref _batchRunning) == 1;
    public bool ConversionCancelRequested => Volatile.Read(ref _batchCancelRequested) == 1;
    public bool ConversionHasFailure => Volatile.Read(ref _batchFailures) > 0;
    public BatchProgress CurrentProgress => _currentProgress;

    /// <summary>Raised (possibly off the UI thread) when settings or licence state change.</summary>
    public event Action? Changed;
    public event Action? ConversionStarted;
    public event Action<BatchProgress>? ConversionProgress;
    public event Action? ConversionCancelling;
    public event Action<string>? ConversionFinished;
    public event Action<string, string?>? NotificationRequested;

    public string? LastBatchOutput => Volatile.Read(ref _lastBatchOutput);

    /// <summary>
    /// Lists the folders the watcher and "convert existing" should look at.
    /// Explicit folders win; otherwise the known Downloads location is used.
    /// </summary>
    public IReadOnlyList<string> WatchedFolders()
    {
        var dl = KnownFolders.Downloads();
        var fallback = Directory.Exists(dl) ? dl : null;
        return FolderSelection.Resolve(Settings, fallback);
    }

    public string DownloadsDescription()
    {
        var dl = KnownFolders.Downloads();
        return Directory.Exists(dl)
            ? dl
            : "Downloads folder was not found on this PC.";
    }

    public bool DownloadsAvailable() => Directory.Exists(KnownFolders.Downloads());

    public void SaveSettings(AppSettings settings)
    {
        // Settings are normalised before they are stored or used, so everything downstream sees
        // the same cleaned values.
        Settings = settings.Normalized();
        _store.SaveSettings(Settings);
        ApplyIntegrations();
        Changed?.Invoke();
    }

    public void SetWatching(bool enabled)
    {
        Settings.WatchingEnabled = enabled;
        _store.SaveSettings(Settings);
        _watcher.Restart(enabled);
        Changed?.Invoke();
    }

    /// <summary>Registers context menus and startup. Safe to call repeatedly.</summary>
    public void ApplyIntegrations()
    {
        // Each integration is tried on its own, so a registry failure in one still lets the others
        // and the watcher restart run.
        try { ContextMenuRegistrar.Register(_registry, ExePath); ShellNotify.AssociationsChanged(); }
        catch (Exception ex) { AppLog.Write(Root, "Context menu: " + ex.Message); }

        try { StartupRegistration.Apply(_registry, Settings.StartWithWindows, ExePath); }
        catch (Exception ex) { AppLog.Write(Root, "Startup registration: " + ex.Message); }

        MaintainJfifFix();

        _watcher.Restart(Settings.WatchingEnabled);
    }

    /// <summary>
    /// Re-asserts the JPEG extension fix if it is enabled but no longer applied.
    /// </summary>
    public void MaintainJfifFix()
    {
        if (!Settings.FixJfifExtension) return;
        try
        {
            if (!JfifExtensionFix.IsApplied(_registry))
            {
                JfifExtensionFix.Apply(_registry);
                AppLog.Write(Root, "Re-applied the JPEG extension fix.");
            }
        }
        catch (Exception ex) { AppLog.Write(Root, "JFIF fix: " + ex.Message); }
    }

    public void UnregisterShell()
    {
        try
        {
            ContextMenuRegistrar.Unregister(_registry);
            StartupRegistration.Apply(_registry, false, ExePath);
            ShellNotify.AssociationsChanged();
        }
        catch (Exception ex) { AppLog.Write(Root, "Unregister: " + ex.Message); }
    }

    public async Task RefreshLicenseAsync()
    {
        try
        {
            await _licenses.RefreshOnlineAsync(CancellationToken.None).ConfigureAwait(false);
            Changed?.Invoke();
        }
        catch (Exception ex) { AppLog.Write(Root, "License refresh: " + ex.Message); }
    }

    public async Task<string> ActivateAsync(string licenseKey)
    {
        try
        {
            var message = await _licenses.ActivateAsync(licenseKey, CancellationToken.None).ConfigureAwait(false);
            Changed?.Invoke();
            return message;
        }
        catch (Exception ex)
        {
            // Activation errors are returned as the message text instead of being thrown, so the
            // UI shows them directly.
            return ex.Message;
        }
    }

    public async Task<string> DeactivateAsync()
    {
        try
        {
            var message = await _licenses.DeactivateAsync(CancellationToken.None).ConfigureAwait(false);
            Changed?.Invoke();
            return message;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Renders a RAW file's embedded image for the preview dialog.
    /// The dialog decides what to do with the result; conversion happens
    /// separately once the user has chosen a format.
    /// </summary>
    public RawPreview RenderRawPreview(string path) => _converter.RenderRawPreview(path);

    /// <summary>
    /// Waits in the background for the shared RAW inbox signal and queues
    /// every file named in the inbox each time it is raised.
    /// </summary>
    public void StartRawInbox()
    {
        Task.Run(() =>
        {
            using var ring = new EventWaitHandle(
                false, EventResetMode.AutoReset, "Local\\AllToJPG.RawInbox");
            // The event is auto-reset, so each signal wakes this loop once. Signals raised while a
            // batch is being taken collapse into the next wake-up.
            while (ring.WaitOne())
            {
                // The 150 ms pause gives senders that signal close together time to finish writing
                // the inbox before it is read.
                Thread.Sleep(150);
                foreach (var item in RawInbox.Take(Root))
                    QueueRaw(item.Path, item.Format, coalesce: false);
            }
        });
    }
    public bool TryBeginBatch(IReadOnlyList<string> files, Func<string, CancellationToken, ConversionResult> convert)
        => TryBeginBatch(new BatchFileList(files), convert);

    public bool TryBeginBatch(BatchFileList files, Func<string, CancellationToken, ConversionResult> convert)
    {
        // Only one batch may run at a time. The compare-exchange claims _batchRunning atomically,
        // so a second caller gets false instead of starting a parallel batch. An empty list is
        // refused before the flag is touched, so it never leaves the flag set with no worker to
        // clear it.
        if (files.Count == 0 || Interlocked.CompareExchange(ref _batchRunning, 1, 0) != 0)
            return false;

        var cancellation = new CancellationTokenSource();
        // The token source is published under _batchGate so CancelConversion, which takes the same
        // lock, never sees a half-swapped field.
        lock (_batchGate) _batchCancellation = cancellation;
        // Counters and the last output are reset before ConversionStarted fires, so listeners
        // never see the previous batch's failures or output path.
        Volatile.Write(ref _batchFailures, 0);
        Volatile.Write(ref _batchCancelRequested, 0);
        Volatile.Write(ref _lastBatchOutput, null);
        _currentProgress = new BatchProgress(0, files.Count, null);
        ConversionStarted?.Invoke();
        ThreadPool.QueueUserWorkItem(_ =>
        {
            string summary;
            try
            {
                summary = BatchConverter.Run(files, (path, token) =>
                {
                    var result = convert(path, token);
                    if (result.Success && !string.IsNullOrEmpty(result.OutputPath))
                        Volatile.Write(ref _lastBatchOutput, result.OutputPath);
                    // Missing and cancelled files are not counted as failures, so
                    // ConversionHasFailure only reflects real conversion errors.
                    if (!result.Success && !result.Missing && !result.Cancelled)
                        Interlocked.Increment(ref _batchFailures);
                    return result;
                }, new InlineProgress(value =>
                {
                    _currentProgress = value;
                    ConversionProgress?.Invoke(value);
                }), cancellation.Token).ToString();
            }
            catch (Exception ex)
            {
                summary = ex.Message;
            }
            finally
            {
                lock (_batchGate)
                {
                    // Only the source this worker created is cleared. If another batch has already
                    // published its own source, that field is left alone.
                    if (ReferenceEquals(_batchCancellation, cancellation)) _batchCancellation = null;
                }
                // The running flag is cleared before ConversionFinished is raised. A handler that
                // reacts to the summary by starting the next batch then finds TryBeginBatch open.
                Interlocked.Exchange(ref _batchRunning, 0);
                // Disposal happens after the field is cleared under the lock. A Cancel racing with
                // this still lands in the ObjectDisposedException catch rather than on a live
                // source.
                cancellation.Dispose();
            }
            ConversionFinished?.Invoke(summary);
        });
        return true;
    }

    public void CancelConversion()
    {
        if (!IsConverting) return;
        Volatile.Write(ref _batchCancelRequested, 1);
        // Cancel runs under _batchGate so it cannot interleave with the worker clearing the field.
        // The flag is written first so the RAW pump can see the request even if no token source is
        // set yet.
        lock (_batchGate)
        {
            try
            {
                _batchCancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The worker has already completed.
            }
        }
        ConversionCancelling?.Invoke();
    }

    private sealed class InlineProgress(Action<BatchProgress> report) : IProgress<BatchProgress>
    {
        public void Report(BatchProgress value) => report(value);
    }

    private readonly record struct RawJob(string Path, OutputFormat? Format);

    /// <summary>
    /// Queues one RAW file and starts the RAW pump unless one is already running.
    /// Raw files are slow to decode, so they go through here rather than
    /// holding up the regular conversion queue.
    /// </summary>
    public void QueueRaw(string path, OutputFormat? format = null, bool coalesce = true)
    {
        _rawQueue.Enqueue(new RawJob(path, format));
        // A short grace lets the rest of a selection arrive and join the same session.
        if (Interlocked.CompareExchange(ref _rawPump, 1, 0) == 0)
        {
            Task.Run(() =>
            {
                // With coalesce, the pump waits 350 ms before its first drain, so files from one
                // Explorer selection land in a single session. Inbox items pass coalesce: false
                // because the inbox wait already batches them.
                if (coalesce) Thread.Sleep(350);
                PumpRawQueue();
            });
        }
    }

    /// <summary>
    /// Entry point for a headless RAW batch. Queues the given files and, if no
    /// pump is running yet, runs it on the calling thread.
    /// </summary>
    public void RunRawBatch(IReadOnlyList<RawInboxItem> files)
    {
        // This flag makes every later DrainRawQueue also pull from the shared inbox, so files sent
        // to a headless run while it works are picked up too.
        _headlessRawBatch = true;
        foreach (var item in files) _rawQueue.Enqueue(new RawJob(item.Path, item.Format));
        // If a pump is already running, the enqueued files are left to it and this call returns at
        // once instead of converting them here.
        if (Interlocked.CompareExchange(ref _rawPump, 1, 0) == 0)
            PumpRawQueue();
    }

    /// <summary>
    /// Converts here, on the calling thread, with all Downloads-filter and
    /// settings logic applied. Returns the result so a command-line caller
    /// (the test suite) can observe it without going through the tray.
    /// </summary>
    public ConversionResult ConvertFile(string path, OutputFormat? format = null, bool notify = false,
        CancellationToken cancellationToken = default, int? jpegQuality = null, int? maxLongEdge = null, bool? removeGps = null,
        bool reconvertExisting = false)
    {
        var request = new ConversionRequest
        {
            SourcePath = path,
            PreferredFormat = format ?? Settings.PreferredFormat,
            JpegQuality = jpegQuality ?? Settings.JpegQuality,
            DeleteOriginal = Settings.DeleteOriginal,
            PreserveAnimation = Settings.PreserveAnimation,
            DestinationDirectory = string.IsNullOrWhiteSpace(Settings.DestinationFolder) ? null : Settings.DestinationFolder,
            SubfolderMode = Settings.SubfolderMode,
            OneFolderName = Settings.OneFolderName,
            AddSizeToFileName = Settings.AddSizeToFileName,
            IncludePngAndGif = Settings.ConvertPngAndGif,
            MaxLongEdge = ResizeOptions.Normalize(maxLongEdge ?? Settings.MaxLongEdge),
            RemoveGps = removeGps ?? Settings.RemoveGps,
            ReconvertExisting = reconvertExisting
        };
        return ConvertFileWith(path, request, notify, cancellationToken);
    }

    /// <summary>
    /// Where clipboard images go. The configured destination wins when there
    /// is one; otherwise Downloads; Pictures only if neither exists.
    /// Never the desktop - the clipboard isn't a downloaded file.
    /// </summary>
    public string ClipboardOutputFolder()
    {
        if (!string.IsNullOrWhiteSpace(Settings.DestinationFolder))
            return Settings.DestinationFolder!;
        var downloads = KnownFolders.Downloads();
        if (Directory.Exists(downloads)) return downloads;
        return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    }

    /// <summary>
    /// Converts PNG bytes that came from the clipboard and were written to a
    /// temp file. The original is never deleted here.
    /// </summary>
    public ConversionResult ConvertClipboardImage(string tempPath, string baseName)
    {
        var request = new ConversionRequest
        {
            SourcePath = tempPath,
            PreferredFormat = OutputFormat.Jpeg,
            JpegQuality = Settings.JpegQuality,
            DeleteOriginal = false,
            PreserveAnimation = false,
            DestinationDirectory = ClipboardOutputFolder(),
            SubfolderMode = Settings.SubfolderMode,
            OneFolderName = Settings.OneFolderName,
            AddSizeToFileName = Settings.AddSizeToFileName,
            IncludePngAndGif = true,
            MaxLongEdge = Settings.MaxLongEdge,
            RemoveGps = Settings.RemoveGps,
            OutputBaseName = baseName
        };
        return ConvertFileWith(tempPath, request, notify: false, CancellationToken.None);
    }

    /// <summary>
    /// Converts a PNG or GIF the user right-clicked, on the thread that asked
    /// for it. The picture, and nothing else.
    /// </summary>
    public ConversionResult ConvertClipboardFile(string path)
    {
        var request = new ConversionRequest
        {
            SourcePath = path,
            PreferredFormat = OutputFormat.Jpeg,
            JpegQuality = Settings.JpegQuality,
            DeleteOriginal = false,
            PreserveAnimation = false,
            DestinationDirectory = string.IsNullOrWhiteSpace(Settings.DestinationFolder) ? null : Settings.DestinationFolder,
            SubfolderMode = Settings.SubfolderMode,
            OneFolderName = Settings.OneFolderName,
            AddSizeToFileName = Settings.AddSizeToFileName,
            IncludePngAndGif = true,
            MaxLongEdge = Settings.MaxLongEdge,
            RemoveGps = Settings.RemoveGps
        };
        return ConvertFileWith(path, request, notify: false, CancellationToken.None);
    }

    /// <summary>True until the user has answered the Downloads question once.</summary>
    public bool NeedsDownloadsConsent => !Settings.DownloadsConsentAsked;

    /// <summary>
    /// Records the answer to the Downloads watching question, persists it and
    /// restarts the watcher accordingly.
    /// </summary>
    public void AnswerDownloadsConsent(bool watch)
    {
        Settings.DownloadsConsentAsked = true;
        Settings.WatchDownloads = watch;
        // Agreeing also turns watching on; declining leaves the WatchingEnabled setting as it was.
        if (watch) Settings.WatchingEnabled = true;
        _store.SaveSettings(Settings);
        _watcher.Restart(Settings.WatchingEnabled);
        AppLog.Write(Root, watch ? "Downloads watching confirmed by the user." : "Downloads watching declined by the user.");
        Changed?.Invoke();
    }

    /// <summary>
    /// The update service, when one has been wired up. Optional.
    /// </summary>
    public UpdateService? Updates { get; set; }

    /// <summary>Raised when an explicit update recheck is recorded so the open About window can refresh its timestamp.</summary>
    public event Action? UpdateCheckRecorded;

    /// <summary>
    /// Records that an explicit (user-asked) update check finished at
    /// <paramref name="nowUtc"/> and persists it.
    /// </summary>
    public void MarkUpdateCheck(DateTimeOffset nowUtc)
    {
        Settings.LastUpdateCheckUtc = nowUtc;
        _store.SaveSettings(Settings);
        UpdateCheckRecorded?.Invoke();
    }

    private ConversionResult ConvertFileWith(string path, ConversionRequest request, bool notify, CancellationToken cancellationToken)
    {
        // The offline licence state is reloaded on every conversion, so an expiry or a change made
        // by another process takes effect without a restart.
        _licenses.LoadOffline();
        if (!_licenses.Current.AllowsConversion)
        {
            NotifyLicenseOnce();
            return ConversionResult.Fail(_licenses.Current.Detail);
        }

        // _gate serialises every single-file conversion, so the duplicate check and the retry loop
        // below never run for two files at once. A cancelled wait throws before the gate is taken,
        // so the finally never releases a gate it does not hold.
        _gate.Wait(cancellationToken);
        try
        {
            var full = Path.GetFullPath(path);
            // A path converted within the last 20 seconds is reported as Missing, which callers
            // treat as neither a success nor a failure. For example, a second watcher event 5 s
            // after the first conversion is dropped. One 25 s later is converted again.
            if (_recent.TryGetValue(full, out var when) &&
                DateTimeOffset.UtcNow - when < TimeSpan.FromSeconds(20))
            {
                // The same file can arrive here twice in quick succession.
                return new ConversionResult { Success = false, Missing = true, Error = "Already converted." };
            }

            // A retryable failure (such as a file still locked by its writer)
            // is tried again a few times before giving up.
            ConversionResult? result = null;
            // There are at most 3 attempts with a 350 ms pause between them, so a retryable
            // failure gives up after roughly 0.7 s of waiting plus the attempts themselves.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                result = _converter.Convert(request, cancellationToken);
                if (result.Success || !result.Retryable) break;
                if (cancellationToken.CanBeCanceled)
                {
                    // With a cancellable token, the pause is the token's wait handle, so a cancel
                    // ends the pause at once and throws instead of sleeping out the 350 ms.
                    if (cancellationToken.WaitHandle.WaitOne(350)) cancellationToken.ThrowIfCancellationRequested();
                }
                else Thread.Sleep(350);
            }
            // This is only reached if the loop ran zero times; with a count of 3 the result is
            // always set, so this is a guard.
            result ??= ConversionResult.Fail("Conversion failed.");

            // Only countable successes update the 20-second window, record a trial conversion and
            // notify. A success that is not countable falls through to the branches below.
            if (result.Success && result.Countable)
            {
                _recent[full] = DateTimeOffset.UtcNow;
                // Only unlicensed use records conversions, and only when there is an output path
                // to record.
                if (!_licenses.Current.IsLicensed && !string.IsNullOrEmpty(result.OutputPath))
                    _licenses.RecordConversion(result.OutputPath!);

                AppLog.Write(Root, result.NotificationText() + " ← " + Path.GetFileName(path));
                if (notify && Settings.ShowNotifications)
                {
                    Notify(result.NotificationText() + OpenFolderHint, result.OutputPath);
                }
                Changed?.Invoke();
            }
            else if (result.AlreadyExisted)
            {
                // An output that already existed is also remembered, so repeated events for the
                // same source stop retrying for 20 seconds.
                _recent[full] = DateTimeOffset.UtcNow;
            }
            else if (result.Cancelled)
            {
                // A cancelled result is returned silently; it is neither logged nor shown as a
                // failure.
                return result;
            }
            else if (!result.Missing)
            {
                AppLog.Write(Root, "Failed " + Path.GetFileName(path) + ": " + result.Error);
                if (notify && Settings.ShowNotifications)
                {
                    Notify(Path.GetFileName(path) + " — " + result.Error);
                }
            }

            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Files in the watched folders that <see cref="InputFilter.ShouldProcess"/>
    /// would act on, without duplicates.
    /// </summary>
    public List<string> CollectWatchedFiles()
    {
        var files = new List<string>();
        foreach (var folder in WatchedFolders())
        {
            if (!Directory.Exists(folder)) continue;
            var includePngAndGif = Settings.ConvertPngAndGif;
            foreach (var ext in SupportedFormats.ExtensionsFor(includePngAndGif))
            {
                files.AddRange(Directory.EnumerateFiles(folder, "*" + ext)
                    .Where(p => InputFilter.ShouldProcess(p, includePngAndGif)));
            }
        }

        // Folders and extension patterns can overlap, for example the same folder listed twice or
        // a pattern matching another, so paths are deduplicated without regard to case.
        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<string> ConvertExistingAsync(IProgress<BatchProgress>? progress, CancellationToken cancellationToken)
    {
        return await ConvertFilesAsync(CollectWatchedFiles(), progress, cancellationToken, UiText.NothingToConvert(Settings.ConvertPngAndGif))
            .ConfigureAwait(false);
    }

    public async Task<string> ConvertFilesAsync(IReadOnlyList<string> files, IProgress<BatchProgress>? progress, CancellationToken cancellationToken, string emptyMessage)
    {
        if (files.Count == 0) return emptyMessage;
        // lastOutput is written from the batch callback; it is read only after the awaited batch
        // has finished, so it holds the last successful output.
        string? lastOutput = null;
        var summary = (await Task.Run(() => BatchConverter.Run(files, (path, token) =>
        {
            var result = ConvertFile(path, null, false, token);
            if (result.Success && !string.IsNullOrEmpty(result.OutputPath))
                lastOutput = result.OutputPath;
            return result;
        }, progress, cancellationToken)).ConfigureAwait(false)).ToString();
        if (Settings.ShowNotifications)
        {
            if (lastOutput != null) Notify(summary + OpenFolderHint, lastOutput);
            else Notify(summary);
        }

        return summary;
    }

    public void OpenCheckout()
    {
        if (!CheckoutLinks.IsConfigured)
        {
            MessageBox.Show(
                "The checkout URL is still a placeholder. Set the checkout URL in StoreConfig before selling.",
                "AllToJPG", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Process.Start(new ProcessStartInfo(CheckoutLinks.Url) { UseShellExecute = true });
    }

    public void OpenLog()
    {
        // The log may not exist yet; write a line so there is something to open.
        var path = Path.Combine(Root, "log.txt");
        if (!File.Exists(path)) AppLog.Write(Root, "Log opened.");
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    public void Notify(string text, string? revealPath = null)
        => NotificationRequested?.Invoke(text, revealPath);

    /// <summary>
    /// Converts PNG bytes that came from the clipboard in memory.
    /// No temp file, no watched folder, no Downloads entry.
    /// </summary>
    public byte[] RenderClipboardPng(byte[] source) => _converter.RenderPng(source);


    public void Dispose()
    {
        _watcher.Dispose();
        _gate.Dispose();
        AppIcon.Dispose();
    }

    private async Task OnWatchedFileAsync(string path)
    {
        // Work off the watcher thread so file-system callbacks stay responsive.
        await Task.Yield();
        // The filter is checked again because settings may have changed since the watcher queued
        // this path.
        if (!InputFilter.ShouldProcess(path, Settings.ConvertPngAndGif)) return;
        // Files inside an output folder are skipped; otherwise each converted file would trigger
        // the watcher and be converted again.
        if (OutputFolders.IsInsideAnyOutputFolder(
            path, string.IsNullOrWhiteSpace(Settings.DestinationFolder) ? null : Settings.DestinationFolder,
            Settings.SubfolderMode, Settings.OneFolderName)) return;
        if (Settings.PreviewRawBeforeConverting && SupportedFormats.IsRaw(path))
            QueueRaw(path);
        else ConvertFile(path, null, notify: true);
    }

    private void PumpRawQueue()
    {
        var work = new SequentialWorkQueue();
        var previews = new Dictionary<string, Task<RawPreview>>(StringComparer.OrdinalIgnoreCase);
        var session = new RawSession(null);
        BatchFileList? batch = null;
        var batchStarted = false;
        var batchWasRunning = false;
        var workQueued = false;
        // AbsorbQueue runs both from the pump loop and, through the ConvertRawBatch callback, from
        // the batch. It pulls newly queued files into the session and feeds eligible ones into a
        // running batch.
        void AbsorbQueue()
        {
            foreach (var item in DrainRawQueue()) session.Add(item.Path, item.Format);
            if (batchStarted && ConversionCancelRequested) session.Cancel();
            // A batch that has finished running releases the session.
            if (batchStarted && batchWasRunning && !IsConverting)
            {
                session.Touch();
                batchStarted = false;
                batch = null;
            }
            batchWasRunning = batchStarted && IsConverting;
            // Files that join while the batch runs are added to the same pass.
            while (batchStarted && batch is not null
                && (session.NextAction(true) is RawSessionAction.ConvertCurrent or RawSessionAction.FinishPass))
            {
                // Once CancelAll is set, remaining files are advanced past without being added.
                // Otherwise a rejected TryAdd stops feeding, and the file is left for the next
                // pass.
                if (!session.CancelAll && !batch.TryAdd(session.Path)) break;
                session.Advance();
            }
            // A batch is closed once the session is cancelled or its grace period has elapsed, so
            // late arrivals start a new session instead of extending the batch for ever.
            if (batch is not null && (session.CancelAll || session.GraceElapsed))
                batch.Complete();
        }
        try
        {
            while (true)
            {
                AbsorbQueue();
                var action = session.NextAction(batchStarted || workQueued);
                // Queued single-file work must finish before the session can wait or end. After
                // draining, Touch restarts the grace period so files that arrived meanwhile still
                // join.
                if (workQueued && (action is RawSessionAction.Wait or RawSessionAction.Done))
                {
                    work.WaitForDrain();
                    workQueued = false;
                    session.Touch();
                    continue;
                }
                if (action == RawSessionAction.Done) break;
                if (action == RawSessionAction.Wait)
                {
                    Thread.Sleep(50);
                }
                else if (action == RawSessionAction.FinishPass) session.Advance();
                else if (action == RawSessionAction.ConvertCurrent && ConvertRawBatch is not null)
                {
                    // While this pump's batch is running, further ConvertCurrent files are fed to
                    // it by AbsorbQueue rather than starting a second batch.
                    if (batchStarted)
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    // Single-file work and any other running batch are drained first, because
                    // TryBeginBatch refuses to start while another batch runs.
                    work.WaitForDrain();
                    while (IsConverting)
                    {
                        Thread.Sleep(50);
                        AbsorbQueue();
                    }
                    batch = new BatchFileList(new[] { session.Path }, keepOpen: true);
                    batchStarted = true;
                    batchWasRunning = true;
                    // The batch starts with just the current file; the rest of the session is
                    // added through the AbsorbQueue callback as it becomes ready.
                    if (ConvertRawBatch(
                        batch, session.StickyFormat!.Value, session.Quality,
                        session.InitialMaxLongEdge(Settings.MaxLongEdge),
                        session.InitialRemoveGps(Settings.RemoveGps),
                        AbsorbQueue))
                        AbsorbQueue();
                    else
                    {
                        // If the batch did not start, the list is completed and dropped so the
                        // next loop does not treat the file as handed off.
                        batchStarted = false;
                        batch.Complete();
                        batch = null;
                    }
                    continue;
                }
                else
                {
                    var path = session.Path;
                    if (action == RawSessionAction.ShowPrompt)
                    {
                        var decision = AskRaw(path, session.Index + 1, session.Count, session.InitialFormat(Settings.PreferredFormat),
                            session.InitialMaxLongEdge(Settings.MaxLongEdge),
                            session.InitialRemoveGps(Settings.RemoveGps), previews);
                        // The decision is recorded before the choice is checked, so format and
                        // quality stick for later files in the session.
                        session.Decide(decision.Format, decision.JpegQuality, decision.MaxLongEdge, decision.RemoveGps,
                            decision.Choice == RawPreviewChoice.ConvertAll, decision.Choice == RawPreviewChoice.CancelAll);
                        // ConvertAll and CancelAll only change session state here; the next
                        // NextAction call decides how the remaining files are handled.
                        if (decision.Choice == RawPreviewChoice.ConvertAll) continue;
                        if (decision.Choice == RawPreviewChoice.CancelAll) continue;
                        if (decision.Choice == RawPreviewChoice.Skip) { session.Advance(); continue; }
                    }

                    var format = session.StickyFormat!.Value;
                    var quality = session.Quality;
                    var maxLongEdge = session.InitialMaxLongEdge(Settings.MaxLongEdge);
                    var removeGps = session.InitialRemoveGps(Settings.RemoveGps);
                    workQueued = true;
                    work.Enqueue(() => ConvertFile(path, format, notify: true, jpegQuality: quality,
                        maxLongEdge: maxLongEdge, removeGps: removeGps,
                        reconvertExisting: true));
                    session.Advance();
                }
            }
        }
        finally
        {
            // The batch is completed and queued work drained before the pump flag is cleared, so
            // nothing from this session is still running once a new pump may start.
            batch?.Complete();
            work.WaitForDrain();
            Interlocked.Exchange(ref _rawPump, 0);
            // A file queued after the last drain but before the flag was cleared would otherwise
            // sit unprocessed. The recheck claims the flag again and starts a new pump for it.
            if (!_rawQueue.IsEmpty && Interlocked.CompareExchange(ref _rawPump, 1, 0) == 0)
                Task.Run(PumpRawQueue);
        }
    }

    private List<RawJob> DrainRawQueue()
    {
        var items = new List<RawJob>();
        // In a headless run the shared inbox is also read on each drain, and its items join the
        // same queue.
        if (_headlessRawBatch)
        {
            foreach (var item in RawInbox.Take(Root))
                _rawQueue.Enqueue(new RawJob(item.Path, item.Format));
        }
        while (_rawQueue.TryDequeue(out var item))
        {
            // Duplicate paths within one drain are dropped without regard to case; the first
            // entry, and its format, is kept.
            if (!items.Exists(existing => existing.Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase)))
                items.Add(item);
        }
        return items;
    }

    private RawPreviewDecision AskRaw(string path, int index, int count, OutputFormat format,
        int maxLongEdge, bool removeGps, Dictionary<string, Task<RawPreview>> previews)
    {
        // With no preview callback, every RAW file is converted with the format, size and GPS
        // choices passed in and the saved JPEG quality.
        if (PreviewRaw is null)
            return new RawPreviewDecision(RawPreviewChoice.Convert, format, Settings.JpegQuality, maxLongEdge, removeGps);
        previews.TryGetValue(path, out var cached);
        // A cached preview task is awaited with the dialog's token; without one, the preview is
        // rendered on demand.
        return PreviewRaw(path, token => cached is null
            ? LoadRawPreview(path, token)
            : cached.WaitAsync(token).GetAwaiter().GetResult(),
            index, count, format, maxLongEdge, removeGps);
    }

    private RawPreview LoadRawPreview(string path, CancellationToken token)
    {
        try
        {
            return _converter.RenderRawPreview(path, token);
        }
        catch (Exception)
        {
            // A preview that fails to render becomes an empty PNG, so the dialog still opens and
            // the user can decide, instead of the pump failing.
            return new RawPreview { Png = Array.Empty<byte>() };
        }
    }

    private void NotifyLicenseOnce()
    {
        // The licence notice is shown at most once per AppHost, however many conversions are
        // refused.
        if (_licenseNoticeShown) return;
        _licenseNoticeShown = true;
        if (Settings.ShowNotifications)
        {
            Notify(_licenses.Current.Headline + ". " + _licenses.Current.Detail);
        }
    }

    private static Icon LoadIcon()
    {
        var stream = typeof(AppHost).Assembly.GetManifestResourceStream("AllToJPG.Assets.alltojpg.ico");
        // A clone is returned so that disposing AppIcon in Dispose never disposes the shared
        // system icon.
        if (stream is null) return (Icon)SystemIcons.Application.Clone();
        using (stream)
        {
            // The resource is copied to a MemoryStream kept in a static field, so the icon's
            // stream stays reachable after the resource stream is closed.
            _iconStream = new MemoryStream();
            stream.CopyTo(_iconStream);
        }
        _iconStream.Position = 0;
        return new Icon(_iconStream);
    }
}
