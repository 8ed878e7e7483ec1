/*
 * Runs the update flow. A check fetches a JSON manifest and compares its version with the
 * assembly's. If newer, it asks the user, downloads the installer, verifies its SHA-256, and
 * launches it before asking the app to exit. An interlocked flag lets only one check run at a
 * time. Work continues off the UI thread after each ConfigureAwait(false), so every dialog goes
 * through the captured SynchronizationContext: Send when an answer is needed, Post otherwise. The
 * ALLTOJPG_UPDATE_URL environment variable overrides the manifest address.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace DaldaVik.App;

/// <summary>Checks for, downloads, and launches AllToJPG updates.</summary>
internal sealed class UpdateService
{
    private readonly AppHost _host;
    private readonly SynchronizationContext _ui;
    private readonly Action _exitApp;
    /// <summary>
    /// 0 when idle, 1 while a check runs; changed only through Interlocked.
    /// </summary>
    private int _running;

    public UpdateService(AppHost host, SynchronizationContext ui, Action exitApp)
    {
        _host = host;
        _ui = ui;
        _exitApp = exitApp;
    }

    public static Version CurrentVersion
    {
        get
        {
            // Falls back to a fixed version when the assembly carries none.
            return typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 1, 10, 0);
        }
    }

    public static string ManifestUrl
    {
        get
        {
            var custom = Environment.GetEnvironmentVariable("ALLTOJPG_UPDATE_URL");
            if (!string.IsNullOrWhiteSpace(custom))
                return custom.Trim();
            return "https://updates.example/alltojpg/version.json";
        }
    }

    public void CheckInBackgroundIfDue()
    {
        var now = DateTimeOffset.UtcNow;
        // When not due, nothing runs and LastUpdateCheckUtc stays unchanged.
        if (!DaldaVik.Updates.UpdateManifest.ShouldAutoCheck(_host.Settings.AutoCheckUpdates, _host.Settings.LastUpdateCheckUtc, now))
            return;
        // Fire-and-forget with manual false, so the up-to-date and failure messages stay silent.
        // Exceptions are caught inside CheckAsync.
        _ = CheckAsync(manual: false);
    }

    public Task CheckAsync(bool manual) => CheckAsync(manual, showMessages: manual);

    public async Task<UpdateCheckOutcome> CheckAsync(bool manual, bool showMessages)
    {
        // Only the caller that swaps 0 to 1 proceeds. A concurrent caller returns before the try,
        // so it never resets the flag held by the running check.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            if (showMessages) Show("AllToJPG is already checking for updates.", MessageBoxIcon.Information);
            return UpdateCheckOutcome.AlreadyChecking;
        }

        try
        {
            // Recorded before fetching, so a failed or declined check still counts towards the
            // interval.
            _host.MarkUpdateCheck(DateTimeOffset.UtcNow);
            var manifest = await FetchManifestAsync().ConfigureAwait(false);
            if (manifest is null)
            {
                if (showMessages) Show("Couldn't check for updates right now. Please try again later.", MessageBoxIcon.Warning);
                return UpdateCheckOutcome.Failed;
            }

            if (!manifest.IsNewerThan(CurrentVersion))
            {
                if (showMessages)
                    Show("You have the latest version of AllToJPG (" + CurrentVersion.ToString(3) + ").",
                        MessageBoxIcon.Information);
                return UpdateCheckOutcome.UpToDate;
            }

            if (!AskInstall(manifest))
                return UpdateCheckOutcome.NewVersionDeclined;

            var installer = await DownloadAsync(manifest).ConfigureAwait(false);
            if (installer is null)
                return UpdateCheckOutcome.DownloadFailed;
            RunInstallerAndExit(installer);
            return UpdateCheckOutcome.Installing;
        }
        catch (Exception ex)
        {
            AppLog.Write(_host.Root, "Update check: " + ex.Message);
            if (showMessages) Show("Couldn't check for updates right now. Please try again later.", MessageBoxIcon.Warning);
            return UpdateCheckOutcome.Failed;
        }
        finally
        {
            // Released in finally so an exception or early return never blocks later checks.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private async Task<DaldaVik.Updates.UpdateManifest?> FetchManifestAsync()
    {
        using (var client = NewClient(TimeSpan.FromSeconds(20)))
        {
            // GetStringAsync throws on a non-success status or the 20-second timeout; the catch in
            // CheckAsync turns that into Failed, as does a manifest that parses to null.
            var json = await client.GetStringAsync(ManifestUrl).ConfigureAwait(false);
            return DaldaVik.Updates.UpdateManifest.Parse(json);
        }
    }

    // Download the installer, verify its SHA-256 against the manifest, and save it to the temp folder.
    private async Task<string?> DownloadAsync(DaldaVik.Updates.UpdateManifest manifest)
    {
        // Named by the manifest version, so downloading the same version again overwrites the
        // earlier file.
        var temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"AllToJPG-Setup-{manifest.Version}.exe");
        try
        {
            using (var client = NewClient(TimeSpan.FromMinutes(20)))
            {
                // The whole installer is held in memory and hashed, and it is written only after
                // the hash matches, so a mismatched download never reaches disk.
                byte[] bytes = await client.GetByteArrayAsync(manifest.Url).ConfigureAwait(false);
                using (var hash = SHA256.Create())
                {
                    // Both sides are lowercased, so the manifest may give the hex digest in either
                    // case.
                    var digest = Convert.ToHexString(hash.ComputeHash(bytes)).ToLowerInvariant();
                    if (digest != manifest.Sha256.ToLowerInvariant())
                    {
                        AppLog.Write(_host.Root, "Update download failed SHA-256 verification.");
                        Show("AllToJPG rejected the update because its SHA-256 did not match the signed release manifest.",
                            MessageBoxIcon.Warning);
                        return null;
                    }
                }
                await System.IO.File.WriteAllBytesAsync(temp, bytes).ConfigureAwait(false);
            }

            return temp;
        }
        catch (Exception ex)
        {
            // Removes a partly written file; a failed delete is ignored so the original error is
            // still logged and shown.
            try { System.IO.File.Delete(temp); } catch { }
            AppLog.Write(_host.Root, "Update download failed: " + ex.Message);
            Show("AllToJPG could not download the update: " + ex.Message, MessageBoxIcon.Warning);
            return null;
        }
    }

    private void RunInstallerAndExit(string installer)
    {
        AppLog.Write(_host.Root, "Starting update installer " + System.IO.Path.GetFileName(installer));
        // The ping gives this process about two seconds to exit and release its
        // files before the installer launches.
        var psi = new System.Diagnostics.ProcessStartInfo(
            "cmd.exe",
            $"/c ping -n 3 127.0.0.1 >nul & start \"\" \"{installer}\" /SP-")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
        };
        System.Diagnostics.Process.Start(psi);
        // Posted so the exit runs on the UI thread while the delayed installer waits.
        _ui.Post(_ => _exitApp(), null);
    }

    private bool AskInstall(DaldaVik.Updates.UpdateManifest manifest)
    {
        bool yes = false;
        // Send blocks this worker thread until the user answers, because the answer decides
        // whether to download.
        _ui.Send(_ =>
        {
            var notes = string.IsNullOrWhiteSpace(manifest.Notes) ? "" : "\n\n" + manifest.Notes.Trim();
            yes = TopMostMessage("A new version " + manifest.Version + " is available. Install now?" + notes, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }, null);
        return yes;
    }

    private void Show(string text, MessageBoxIcon icon)
    {
        // Post doesn't wait for the box to be dismissed, so the check can finish while the message
        // is still open.
        _ui.Post(_ => TopMostMessage(text, MessageBoxButtons.OK, icon), null);
    }

    private static DialogResult TopMostMessage(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        // An invisible, off-screen, top-most owner keeps the message box above other windows even
        // though the tray app may have no window in front.
        var owner = new Form
        {
            TopMost = true,
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000),
            Size = new Size(1, 1),
            Opacity = 0
        };
        try
        {
            owner.Show();
            owner.Activate();
            return MessageBox.Show(owner, text, "AllToJPG", buttons, icon);
        }
        finally
        {
            owner.Dispose();
        }
    }

    private static HttpClient NewClient(TimeSpan timeout)
    {
        // A new client per request so each gets its own timeout: 20 seconds for the manifest, 20
        // minutes for the installer.
        var client = new HttpClient { Timeout = timeout };
        // The User-Agent carries the three-part current version.
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"AllToJPG/{CurrentVersion.ToString(3)}");
        return client;
    }
}

internal enum UpdateCheckOutcome
{
    UpToDate, Failed, NewVersionDeclined, DownloadFailed, Installing, AlreadyChecking
}
