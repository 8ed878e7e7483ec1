/*
 * Runs the app as a tray icon with no main window. The constructor wires host events to balloon
 * tips and tooltip captions, supplies the RAW preview and RAW batch callbacks, and starts timers
 * for upkeep and update checks. It may also ask for Downloads consent or open the settings or
 * license dialogs. Host callbacks reach the UI through the captured SynchronizationContext: Post
 * for fire-and-forget updates, and Send where a result must come back. ExitThreadCore stops and
 * disposes what the constructor created.
 */
using System.Drawing;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using DaldaVik.Conversion;
using DaldaVik.Platform;

namespace DaldaVik.App;

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly AppHost _host;
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    // One bold font serves every rebuild of the menu.
    private Font? _boldFont;
    private readonly ClipboardMonitor _clipboard;
    private readonly System.Windows.Forms.Timer _keeper;
    private readonly EventWaitHandle _show;
    private SettingsForm? _settings;
    private readonly SynchronizationContext _ui;
    private readonly UpdateService _updates;
    private string? _balloonRevealPath;
    private readonly System.Windows.Forms.Timer _updateTimer;

    public TrayApplicationContext(AppHost host, bool openLicense, bool debugShowMenu, bool showWindow = false)
    {
        _host = host;
        // Whatever context is current when the tray is built becomes the target for all later UI
        // work; if none is installed yet, a WinForms context is created.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _clipboard = new ClipboardMonitor(host);
        _menu = new ContextMenuStrip { Renderer = new ToolStripProfessionalRenderer(new MenuColorTable()), Font = Theme.Body };
        // The menu is rebuilt each time it opens, so the status line, the Cancel item, the watch
        // check mark and the clipboard label all reflect state at that moment.
        _menu.Opening += (_, _) => RebuildMenu();

        _icon = new NotifyIcon
        {
            Icon = host.AppIcon,
            Visible = true,
            Text = Trim("AllToJPG"),
            ContextMenuStrip = _menu,
        };
        host.PreviewRaw = (path, preview, index, count, initial, maxLongEdge, removeGps) =>
        {
            var decision = new RawPreviewDecision(RawPreviewChoice.Skip, initial, 90, 0, false);
            // Send, unlike Post, waits until the modal dialog closes, so the decision returned to
            // the caller holds the user's answer rather than the initial Skip value.
            _ui.Send(_ =>
            {
                using var dialog = new RawPreviewForm(path, preview, index, count, host.AppIcon, initial, host.Settings.JpegQuality, maxLongEdge, removeGps);
                dialog.ShowDialog();
                decision = new RawPreviewDecision(dialog.Choice, dialog.Format, dialog.JpegQuality, dialog.MaxLongEdge, dialog.RemoveGps);
                // Only a convert answer stores the chosen quality as the new default; skipping
                // leaves the settings untouched.
                if (dialog.Choice is RawPreviewChoice.Convert or RawPreviewChoice.ConvertAll)
                {
                    host.Settings.JpegQuality = dialog.JpegQuality;
                    host.SaveSettings(host.Settings);
                }
            }, null);
            return decision;
        };
        host.ConversionStarted += () => _ui.Post(_ => _icon.Text = Trim("AllToJPG: converting"), null);
        host.ConversionProgress += value => _ui.Post(
            _ => _icon.Text = Trim("AllToJPG: " + value.Completed + "/" + value.Total + " (" + value.Percentage + "%)"),
            null);
        host.ConversionFinished += summary => _ui.Post(_ =>
        {
            // While a conversion is still running, the progress caption stays; otherwise the
            // entitlement caption returns.
            if (!_host.IsConverting)
            {
                _icon.Text = IconCaption();
            }

            var folder = _host.LastBatchOutput;
            // The open-folder hint is added only when there is a folder for a balloon click to
            // reveal.
            ShowBalloon(4000, folder is null ? summary : summary + AppHost.OpenFolderHint, folder);
        }, null);
        // Each RAW file in the batch goes through ConvertFile with the format, quality, size and
        // GPS choices handed in, inside a batch started by TryBeginBatch.
        host.ConvertRawBatch = (files, format, quality, maxLongEdge, removeGps, poll) =>
            host.TryBeginBatch(
                files,
                (path, cancellation) => host.ConvertFile(path, format, false, cancellation, quality, maxLongEdge, removeGps, true));
        host.StartRawInbox();
        _icon.DoubleClick += (_, _) => ShowSettings();
        _icon.BalloonTipClicked += (_, _) => OnBalloonClicked();
        host.NotificationRequested += (text, revealPath) => _ui.Post(_ => ShowBalloon(3000, text, revealPath), null);
        host.Changed += () => _ui.Post(_ =>
        {
            _clipboard.ApplyMode();
            if (!_host.IsConverting)
            {
                _icon.Text = IconCaption();
            }
        }, null);

        // A named auto-reset event in the session-local namespace. Any process in the same session
        // that sets it makes the loop below post ShowSettings, once per signal.
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\AllToJPG.Show");
        // WaitOne blocks a pool thread, so the loop runs off the UI thread and hands each wake-up
        // to the UI context.
        _ = Task.Run(() =>
        {
            while (_show.WaitOne())
            {
                _ui.Post(_ => ShowSettings(), null);
            }
        });

        // Every 15 minutes (900,000 ms) this re-runs the JFIF upkeep and refreshes the license.
        _keeper = new System.Windows.Forms.Timer { Interval = 15 * 60 * 1000 };
        _keeper.Tick += (_, _) =>
        {
            host.MaintainJfifFix();
            host.RefreshLicenseAsync();
        };
        _keeper.Start();

        // One refresh now, so the license is checked at startup rather than 15 minutes later.
        host.RefreshLicenseAsync();
        RefreshIcon();

        _updates = new UpdateService(host, _ui, () => ExitThread());
        host.Updates = _updates;
        // The first tick comes 30 seconds after start. The handler then stretches the interval to
        // one hour (3,600,000 ms), so later checks run hourly, and CheckInBackgroundIfDue decides
        // whether a check is due.
        _updateTimer = new System.Windows.Forms.Timer { Interval = 30 * 1000 };
        _updateTimer.Tick += (_, _) =>
        {
            _updateTimer.Interval = 60 * 60 * 1000;
            _updates.CheckInBackgroundIfDue();
        };
        _updateTimer.Start();

        // The consent box is modal, so it is answered before settings or the license dialog below
        // can open.
        if (host.NeedsDownloadsConsent && host.DownloadsAvailable())
        {
            AskDownloadsConsent();
        }

        // showWindow opens settings only when the license dialog isn't also requested; on first
        // run, settings open regardless.
        if (host.FirstRun || (showWindow && !openLicense))
        {
            ShowSettings();
        }

        if (openLicense)
        {
            ShowLicense();
        }

        if (debugShowMenu)
        {
            // Timer ticks only arrive once the message loop runs, so the menu pops up half a
            // second after startup at a fixed screen point. The timer stops and disposes itself on
            // that first tick.
            var timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                RebuildMenu();
                _menu.Show(new Point(80, 120));
            };
            timer.Start();
        }
    }

    protected override void ExitThreadCore()
    {
        _keeper.Stop();
        _updateTimer.Stop();
        _updateTimer.Dispose();
        // Hiding the icon before disposing it takes it out of the notification area straight away.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        _boldFont?.Dispose();
        _clipboard.Dispose();
        _keeper.Dispose();
        _show.Dispose();
        base.ExitThreadCore();
    }

    private void RebuildMenu()
    {
        // Items are recreated on every open so their handlers bind to current state; nothing from
        // the previous build is kept except the bold font.
        _menu.Items.Clear();

        var status = new ToolStripMenuItem("AllToJPG · " + _host.Entitlement.Headline) { Enabled = false };
        _menu.Items.Add(status);
        _menu.Items.Add(new ToolStripSeparator());

        _menu.Items.Add("Settings…", null, (_, _) => ShowSettings());
        _menu.Items.Add("Send feedback…", null, (_, _) => ShowFeedback());

        if (_host.IsConverting)
        {
            _menu.Items.Add("Cancel conversion", null, (_, _) => _host.CancelConversion());
        }

        var watch = new ToolStripMenuItem("Watch folders") { Checked = _host.Settings.WatchingEnabled };
        watch.Click += (_, _) => _host.SetWatching(!_host.Settings.WatchingEnabled);
        _menu.Items.Add(watch);

        // When the clipboard monitor holds a pending image, the item reads as an offer and is
        // drawn in the cached bold font.
        var clipboardItem = new ToolStripMenuItem(_clipboard.HasPending ? "Convert copied image to JPG" : "Convert clipboard image");
        if (_clipboard.HasPending)
        {
            clipboardItem.Font = _boldFont ??= new Font(_menu.Font, FontStyle.Bold);
        }
        clipboardItem.Click += (_, _) =>
        {
            var result = _clipboard.ConvertNow();
            // The result balloon respects the notification setting, but the conversion itself runs
            // on every click.
            if (_host.Settings.ShowNotifications)
            {
                _clipboard.NotifyResult(result);
            }
        };
        _menu.Items.Add(clipboardItem);

        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Enter license key…", null, (_, _) => ShowLicense());
        // The tooltip's price sentence is computed from the current UTC time each time the menu
        // opens.
        var buy = new ToolStripMenuItem(UiText.BuyButton)
        {
            ToolTipText = StoreConfig.PriceSentence(DateTime.UtcNow),
        };
        buy.Click += (_, _) => _host.OpenCheckout();
        _menu.Items.Add(buy);
        _menu.Items.Add("Check for updates", null, (_, _) => _updates.CheckAsync(manual: true));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Exit", null, (_, _) => ExitThread());
    }

    private void ShowBalloon(int timeout, string text, string? revealPath)
    {
        // Remembered for the click handler. A later balloon replaces it, so a click acts on the
        // most recent balloon's path.
        _balloonRevealPath = revealPath;
        _icon.ShowBalloonTip(timeout, "AllToJPG", TrimBalloon(text), ToolTipIcon.Info);
    }

    private void OnBalloonClicked()
    {
        // A null or unresolvable path, or a failed Explorer launch, falls back to opening
        // settings, so a click never does nothing.
        var (kind, target) = RevealTarget.Resolve(_balloonRevealPath);
        if (kind == RevealKind.None || target is null)
        {
            ShowSettings();
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", RevealTarget.ExplorerArguments(kind, target)) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Write(_host.Root, "Open folder: " + ex.Message);
            ShowSettings();
        }
    }

    private void AskDownloadsConsent()
    {
        var folder = _host.DownloadsDescription();
        // NotifyIcon has no window of its own, so parent the first-run question to a headless
        // form instead. Otherwise it surfaces behind every existing window and looks like a hang.
        using var owner = new Form
        {
            TopMost = true,
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000),
            Size = new Size(1, 1),
            Opacity = 0,
        };

        // Showing and activating the hidden owner first gives the message box a top-most parent
        // that is in the foreground.
        owner.Show();
        owner.Activate();
        var choice = MessageBox.Show(
            owner,
            "AllToJPG can watch your Downloads folder and automatically convert new WebP, AVIF, HEIC " +
            "and other images to JPG.\n\n" +
            "Folder: " + folder + "\n\n" +
            "Your original files stay where they are unless you turn on delete. You can change this any " +
            "time in Settings > Folders.\n\n" +
            "Watch the Downloads folder?",
            "AllToJPG",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1);
        _host.AnswerDownloadsConsent(choice == DialogResult.Yes);
    }

    private void ShowSettings()
    {
        var form = EnsureSettings();
        form.Show();
        // Setting WindowState after Show brings back a minimized window before
        // ForegroundWindow.Bring raises it.
        form.WindowState = FormWindowState.Normal;
        ForegroundWindow.Bring(form);
    }

    private void ShowFeedback()
    {
        var form = EnsureSettings();
        form.Show();
        form.WindowState = FormWindowState.Normal;
        // Same steps as ShowSettings, with OpenFeedback called on the form before it is raised.
        form.OpenFeedback();
        ForegroundWindow.Bring(form);
    }

    /// <summary>
    /// Keeps one live settings form. A disposed form is replaced with a new instance that is not
    /// yet shown, while an existing hidden one is shown here; callers call Show either way.
    /// </summary>
    private SettingsForm EnsureSettings()
    {
        if (_settings is null || _settings.IsDisposed)
        {
            _settings = new SettingsForm(_host);
            return _settings;
        }

        if (!_settings.Visible)
        {
            _settings.Show();
        }

        return _settings;
    }

    private void ShowLicense()
    {
        using var dialog = new LicenseForm(_host, _host.Entitlement.Detail);
        // The dialog is owned by the settings form only while that form is alive; otherwise it has
        // no owner.
        dialog.ShowDialog(_settings is { IsDisposed: false } ? _settings : null);
    }

    private void RefreshIcon()
    {
        _icon.Text = IconCaption();
    }

    private string IconCaption()
    {
        return Trim("AllToJPG · " + _host.Entitlement.Headline);
    }

    private static string Trim(string text)
    {
        // Worked example: a 70-character caption keeps its first 60 characters plus an ellipsis,
        // 61 in all; anything up to 63 characters passes unchanged.
        return text.Length <= 63 ? text : text[..60] + "…";
    }

    private static string TrimBalloon(string text)
    {
        // Same idea for balloon text: 300 characters become 237 plus an ellipsis, while 240 or
        // fewer pass through unchanged.
        return text.Length <= 240 ? text : text[..237] + "…";
    }
}
