/*
 * Shows a dialog that previews one raw file while it loads in the background, and lets the user
 * pick output format, JPEG quality, resize limit, GPS removal and one of four actions. The
 * constructor lays out the controls. OnShown runs the loader on a pool thread with the form's
 * cancellation token and hands the result back to the UI thread through BeginInvoke and
 * ApplyPreview. Closing or disposing the form cancels that token, so a late result is dropped.
 * After the form closes, the caller reads Choice and the option properties.
 */
using System.Drawing;
using System.IO;
using DaldaVik.Conversion;
using DaldaVik.Settings;

namespace DaldaVik.App;

internal sealed class RawPreviewForm : Form
{
    /// <summary>
    /// Called once, off the UI thread, with the form's token, so a long load can stop after the
    /// form closes.
    /// </summary>
    private readonly Func<CancellationToken, RawPreview> _loader;
    /// <summary>
    /// Cancelled on close and on dispose; OnShown and ApplyPreview check it to drop results that
    /// arrive late.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Lets Dispose release the token source and the preview bitmap only once.
    /// </summary>
    private bool _resourcesDisposed;
    private readonly PictureBox _picture;
    private readonly Label _placeholder;
    private readonly Label _details;
    private readonly NumericUpDown _quality;
    private readonly ComboBox _resize;
    private readonly CheckBox _removeGps;
    private readonly RadioButton _jpg;
    private readonly RadioButton _png;

    /// <summary>
    /// An unselected combo box has SelectedIndex -1, which Math.Max maps to the first choice.
    /// </summary>
    public int MaxLongEdge => ResizeOptions.Choices[Math.Max(0, _resize.SelectedIndex)].MaxLongEdge;
    public bool RemoveGps => _removeGps.Checked;

    public int JpegQuality => (int)_quality.Value;
    /// <summary>
    /// Closing the window with the title-bar button calls no Choose, so Choice stays Skip.
    /// </summary>
    public RawPreviewChoice Choice { get; private set; } = RawPreviewChoice.Skip;
    public OutputFormat Format => _png.Checked ? OutputFormat.Png : OutputFormat.Jpeg;

    public RawPreviewForm(
        string path,
        Func<CancellationToken, RawPreview> loader,
        int index, int count, Icon? icon, OutputFormat initial,
        int quality = 90, int maxLongEdge = 0, bool removeGps = false)
    {
        _loader = loader;
        ShowInTaskbar = true;
        // The position appears only in batches; with index 3 and count 5 the title ends in "3 of
        // 5".
        Text = count > 1 ? "AllToJPG  " + index + " of " + count : "AllToJPG";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new(680, 616);
        BackColor = Theme.Paper;
        Font = Theme.Body;
        if (icon is not null)
            Icon = icon;

        _picture = new PictureBox { Location = new(16, 16), Size = new(648, 300), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Card };
        // The placeholder is a child of the picture box and fills it until a decoded image hides
        // it.
        _placeholder = new Label { Text = "Loading preview…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, BackColor = Theme.Card };
        _picture.Controls.Add(_placeholder);
        var name = count > 1 ? Path.GetFileName(path) + "  ·  " + index + " of " + count : Path.GetFileName(path);

        var title = new Label { Text = name, AutoSize = true, MaximumSize = new(648, 0), Location = new(16, 324), BackColor = Theme.Paper, ForeColor = Theme.Ink, Font = Theme.Section, UseMnemonic = false };
        _details = new Label { Text = "Reading camera details…", AutoSize = false, Size = new(648, 88), MaximumSize = new(648, 0), Location = new(16, 356), BackColor = Theme.Paper, ForeColor = Theme.Muted, UseMnemonic = false };
        var label = new Label { Text = "Save as", AutoSize = true, Location = new(16, 456), BackColor = Theme.Paper, ForeColor = Theme.Muted, UseMnemonic = false };
        // Exactly one format starts checked: PNG only when initial is Png, JPG for every other
        // value.
        _jpg = new RadioButton { Text = "JPG", AutoSize = true, Location = new(84, 454), BackColor = Theme.Paper, ForeColor = Theme.Ink, Checked = initial is not OutputFormat.Png, UseMnemonic = false };
        _png = new RadioButton { Text = "PNG", AutoSize = true, Location = new(156, 454), BackColor = Theme.Paper, ForeColor = Theme.Ink, Checked = initial is OutputFormat.Png, UseMnemonic = false };
        var qualityLabel = new Label { Text = "JPG quality", AutoSize = true, Location = new(260, 456), BackColor = Theme.Paper, ForeColor = Theme.Ink, UseMnemonic = false };
        _quality = new NumericUpDown
        {
            Minimum = 1, Maximum = 100, Value = Math.Clamp(quality, 1, 100),
            Location = new(360, 452), Width = 70, BackColor = Theme.Card,
            ForeColor = Theme.Ink, Enabled = !_png.Checked
        };
        // The two radio buttons form one group, so picking JPG also raises this event and enables
        // the quality controls again.
        _png.CheckedChanged += (_, _) =>
            _quality.Enabled = qualityLabel.Enabled = !_png.Checked;
        Controls.Add(qualityLabel);
        Controls.Add(_quality);
        var resizeLabel = new Label { Text = "Resize", AutoSize = true, Location = new(16, 500), ForeColor = Theme.Muted, UseMnemonic = false };
        _resize = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new(resizeLabel.Left + resizeLabel.PreferredSize.Width + 12, 496), Width = 280, BackColor = Theme.Card, ForeColor = Theme.Ink };
        foreach (var choice in ResizeOptions.Choices)
            _resize.Items.Add(choice.Label);
        // FindIndex returns -1 when no choice matches the normalized edge, and Math.Max then falls
        // back to the first entry.
        _resize.SelectedIndex = Math.Max(0, Array.FindIndex(ResizeOptions.Choices, c => c.MaxLongEdge == ResizeOptions.Normalize(maxLongEdge)));
        _removeGps = new CheckBox { Text = "Remove GPS location", AutoSize = true, Location = new(_resize.Right + 16, 498), Checked = removeGps, ForeColor = Theme.Ink, UseMnemonic = false };
        Controls.Add(resizeLabel);
        Controls.Add(_resize);
        Controls.Add(_removeGps);
        // These positions replace the fixed Left values above and lay out the row from each
        // control's measured width, so longer text doesn't overlap.
        _jpg.Left = label.Left + label.PreferredSize.Width + 16;
        _png.Left = _jpg.Left + _jpg.PreferredSize.Width + 16;
        qualityLabel.Left = _png.Left + _png.PreferredSize.Width + 32;
        _quality.Left = qualityLabel.Left + qualityLabel.PreferredSize.Width + 12;
        var convert = Theme.Primary("Convert");
        convert.Location = new(16, 544);
        convert.Click += (_, _) => Choose(RawPreviewChoice.Convert);
        var all = Theme.Secondary("Convert all");
        // 28 is the Convert button's left edge of 16 plus a 12-pixel gap.
        all.Location = new(convert.PreferredSize.Width + 28, 544);
        all.Click += (_, _) => Choose(RawPreviewChoice.ConvertAll);
        var skip = Theme.Secondary("Cancel");
        skip.Location = new(all.Left + all.PreferredSize.Width + 12, 544);
        skip.Click += (_, _) => Choose(RawPreviewChoice.Skip);
        var cancelAll = Theme.Secondary("Cancel all");
        cancelAll.Location = new(skip.Left + skip.PreferredSize.Width + 12, 544);
        cancelAll.Click += (_, _) => Choose(RawPreviewChoice.CancelAll);
        // Enter acts as Convert; Escape acts as Cancel, which chooses Skip.
        AcceptButton = convert;
        CancelButton = skip;
        Controls.Add(_picture);
        Controls.Add(title);
        Controls.Add(_details);
        Controls.Add(label);
        Controls.Add(_jpg);
        Controls.Add(_png);
        Controls.Add(convert);
        Controls.Add(all);
        Controls.Add(skip);
        Controls.Add(cancelAll);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ForegroundWindow.Bring(this);
        var token = _cancellation.Token;
        try
        {
            // With ConfigureAwait(false) the code after this runs on a pool thread, so controls
            // are touched only through BeginInvoke.
            var preview = await Task.Run(() => _loader(token), token).ConfigureAwait(false);
            // BeginInvoke needs a live window handle, and a closed form should not receive the
            // preview.
            if (token.IsCancellationRequested || IsDisposed || !IsHandleCreated)
                return;
            _ = BeginInvoke(() => ApplyPreview(preview));
        }
        catch (Exception)
        {
            try
            {
                if (token.IsCancellationRequested || IsDisposed || !IsHandleCreated)
                    return;
                // A failed load becomes an empty preview, so ApplyPreview shows the "not
                // available" text and the default details.
                _ = BeginInvoke(() => ApplyPreview(new RawPreview { Png = Array.Empty<byte>() }));
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private void ApplyPreview(RawPreview preview)
    {
        if (IsDisposed || _cancellation.IsCancellationRequested)
            return;
        try
        {
            // An empty byte array means there is no image, and the placeholder stays visible.
            if (preview.Png.Length > 0)
            {
                using var stream = new MemoryStream(preview.Png);
                using var imageLoaded = Image.FromStream(stream);
                // Image.FromStream needs its stream for the image's whole life; copying into a new
                // Bitmap lets both the stream and the decoded image be disposed here.
                _picture.Image = new Bitmap(imageLoaded);
                _placeholder.Visible = false;
            }
        }
        catch (Exception)
        {
        }
        // This text is set every time, but it shows only while the placeholder is still visible.
        _placeholder.Text = "Preview not available.";
        _details.Text = string.IsNullOrWhiteSpace(preview.Details) ? "No camera details in this file." : preview.Details;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancelling here lets a running loader stop and makes ApplyPreview ignore any result
        // still queued.
        _cancellation.Cancel();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_resourcesDisposed)
        {
            _resourcesDisposed = true;
            _cancellation.Cancel();
            _cancellation.Dispose();
            // The form owns the bitmap made in ApplyPreview, so it disposes it here.
            _picture.Image?.Dispose();
            _picture.Image = null;
        }
        base.Dispose(disposing);
    }

    private void Choose(RawPreviewChoice choice)
    {
        Choice = choice;
        // Convert and Convert all give OK; Cancel and Cancel all give Cancel.
        DialogResult = choice is RawPreviewChoice.Convert or RawPreviewChoice.ConvertAll ? DialogResult.OK : DialogResult.Cancel;
        Close();
    }
}
