/*
 * Builds the licence-key dialog as one column of controls stacked top-down, followed by a row of
 * three buttons, and sizes the window from where that layout ended. Activation goes to the host
 * asynchronously. The host returns null on success or a message to show. The dialog closes with OK
 * only on success and otherwise stays open showing the message in red.
 */
namespace DaldaVik.App;

/// <summary>"Enter license key…": the licence state, a key box, Activate, Buy and Close.</summary>
internal sealed class LicenseForm : Form
{
    private const int TextWidth = 448;
    private readonly AppHost _host;
    private readonly TextBox _key;
    private readonly Label _status;
    private readonly Button _activate;

    public LicenseForm(AppHost host, string detail)
    {
        _host = host;
        Text = "AllToJPG license";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Paper;
        Font = Theme.Body;
        Icon = host.AppIcon;

        int y = 16;
        // Puts a control at the current y, then advances y by the larger of its height and its
        // preferred height when wrapped to TextWidth, plus the gap. Auto-sized labels that wrap
        // only report their full height through the preferred size.
        void Place(Control control, int gap)
        {
            control.Location = new(16, y);
            Controls.Add(control);
            y += Math.Max(control.Height, control.GetPreferredSize(new(TextWidth, 0)).Height) + gap;
        }

        Place(new Label { Text = UiText.EnterKey, AutoSize = true, Font = Theme.Section, ForeColor = Theme.Ink, BackColor = Theme.Paper, UseMnemonic = false }, 8);
        Place(new Label { Text = detail, AutoSize = true, MaximumSize = new(TextWidth, 0), ForeColor = Theme.Muted, BackColor = Theme.Paper, UseMnemonic = false }, 10);
        Place(PriceLine.Create(TextWidth, Theme.Paper), 14);
        _key = new TextBox { Width = TextWidth, BackColor = Color.White, ForeColor = Theme.Ink };
        Place(_key, 8);
        // Fixed size because the buttons are placed from y once, so a longer message shown later
        // must not need more room.
        _status = new Label { AutoSize = false, Size = new(TextWidth, 40), ForeColor = Theme.Danger, BackColor = Theme.Paper, UseMnemonic = false };
        Place(_status, 12);

        _activate = Theme.Primary("Activate");
        _activate.Location = new(16, y);
        _activate.Click += async (_, _) => await ActivateAsync();
        var buy = Theme.Secondary(UiText.BuyButton);
        // Each button starts 8 pixels after the previous one's preferred width, all on the same y.
        buy.Location = new(_activate.Left + _activate.PreferredSize.Width + 8, y);
        buy.Click += (_, _) => _host.OpenCheckout();
        var close = Theme.Secondary(UiText.Close);
        close.Location = new(buy.Left + buy.PreferredSize.Width + 8, y);
        close.Click += (_, _) => Close();
        Controls.Add(_activate);
        Controls.Add(buy);
        Controls.Add(close);

        // Enter runs Activate and Esc runs Close.
        AcceptButton = _activate;
        CancelButton = close;
        // Width is the larger of the text column with 16-pixel margins (448 + 32 = 480) and the
        // button row's right edge plus 16; height ends 16 below the buttons.
        ClientSize = new(Math.Max(TextWidth + 32, close.Left + close.PreferredSize.Width + 16), y + _activate.PreferredSize.Height + 16);
    }

    /// <summary>A refusal or a network problem stays in the dialog; success closes it with OK.</summary>
    private async Task ActivateAsync()
    {
        // Disabled during the call so Enter or a second click can't start another activation.
        _activate.Enabled = false;
        _status.ForeColor = Theme.Muted;
        _status.Text = "Activating…";
        string? problem = await _host.ActivateAsync(_key.Text);
        // Stops before touching controls when the dialog was closed while activation was still
        // pending.
        if (IsDisposed) return;
        _activate.Enabled = true;
        if (problem is null)
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        _status.ForeColor = Theme.Danger;
        _status.Text = problem;
    }
}

/// <summary>The price and the trial terms, wrapped to the width of the page that shows them.</summary>
internal static class PriceLine
{
    /// <summary>
    /// The price sentence is built from the current UTC date, so each call makes a fresh label.
    /// </summary>
    public static Label Create(int width, Color back) => new()
    {
        Text = StoreConfig.PriceSentence(DateTime.UtcNow) + " · " + StoreConfig.FreeTrialSentence,
        Font = Theme.Body,
        ForeColor = Theme.Ink,
        BackColor = back,
        AutoSize = true,
        MaximumSize = new(width, 0),
        UseMnemonic = false,
    };
}
