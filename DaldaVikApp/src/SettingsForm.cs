/*
 * Builds the settings window and keeps it in step with the shared host object. The window has a
 * header showing license status, a left column of buttons that switches between seven page panels,
 * and a bottom stack holding a conversion progress strip above the Save and Close footer.
 * LoadFromSettings copies the host's settings into the controls while `_loading` keeps their
 * change handlers from marking the form dirty. Later edits set `_dirty`, and SaveFromUi builds a
 * fresh settings object from the controls and hands it to the host. Host events can arrive off the
 * UI thread, so they are marshalled with BeginInvoke and unsubscribed when the form closes.
 * Dropping files or converting the watched folders first saves any pending edits, then starts a
 * host batch whose progress drives the strip and the taskbar button.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using DaldaVik.Conversion;
using DaldaVik.Feedback;
using DaldaVik.Licensing;
using DaldaVik.Settings;

namespace DaldaVik.App;

internal sealed class SettingsForm : Form
{
	/// <summary>
	/// The host supplies settings, license state, update service and conversion events, and takes
	/// the actions the buttons trigger. The form writes settings back only through SaveSettings.
	/// </summary>
	private readonly AppHost _host;
	/// <summary>
	/// Starts true so that change handlers fired while the constructor builds and fills the
	/// controls do not mark the form dirty. LoadFromSettings clears it as its last step.
	/// </summary>
	private bool _loading = true;
	private const int HeaderHeight = 100;
	private const int HeaderLogoHeight = 60;
	/// <summary>
	/// Holds the subfolder mode in effect before the latest combo change. OnSubfolderChanged needs
	/// this old value to work out the new one-folder name, and only then records the new choice
	/// here.
	/// </summary>
	private SubfolderMode _subfolderMode;
	/// <summary>
	/// Must equal the position of BuildFeedback in the page list built by the constructor: the
	/// seventh page, index 6.
	/// </summary>
	private const int FeedbackPageIndex = 6;
	private bool _feedbackSending;
	private Button? _checkUpdates;
	/// <summary>
	/// Readonly, so it is assigned in the constructor. BuildConversionPanel wires its Click handler
	/// and measures it.
	/// </summary>
	private readonly Button _conversionCancel;
	private const int FooterHeight = 58;
	/// <summary>
	/// The conversion strip is 88 px tall while a batch runs and 44 px while a summary shows. The
	/// bottom stack grows by that height on top of the 58 px footer, giving 146 or 102 px.
	/// </summary>
	private const int ProgressHeight = 88;
	private const int SummaryHeight = 44;
	/// <summary>
	/// Set by MarkDirty after any user edit and cleared after loading or saving. It triggers the
	/// save prompt on close and the automatic save before a dropped or watched-folder batch starts.
	/// </summary>
	private bool _dirty;
	/// <summary>
	/// True only while SaveFromUi is inside the host's SaveSettings call. It stops OnFormClosing
	/// from prompting if a close arrives during that call.
	/// </summary>
	private bool _saving;
	private const int ContentWidth = 640;
	/// <summary>
	/// These hold the copyable text and the mail link from the last failed feedback send.
	/// HideFeedbackFallback clears them before every new send.
	/// </summary>
	private string? _feedbackPayload;
	private string? _feedbackMailtoUri;
	private readonly Label _headerStatus = new();
	private readonly Button _headerBuy = new();
	/// <summary>
	/// Not readonly because BuildHeader replaces this placeholder with the wrapped label it
	/// actually adds to the header.
	/// </summary>
	private Label _headerInfo = new();
	private readonly List<Button> _nav = new();
	private readonly List<Panel> _pages = new();
	private readonly CheckBox _watchDownloads = new();
	private readonly Label _downloadsPath = new();
	private readonly ListBox _folders = new();
	private readonly Label _batchStatus = new();
	private readonly RadioButton _jpeg = new();
	private readonly RadioButton _png = new();
	private readonly FocusWheelTrackBar _quality = new();
	private readonly Label _qualityValue = new();
	private readonly CheckBox _animation = new();
	private readonly CheckBox _pngGif = new();
	private readonly CheckBox _deleteOriginal = new();
	private readonly CheckBox _previewRaw = new();
	private readonly ComboBox _resize = new();
	private readonly CheckBox _addSizeToName = new();
	private readonly CheckBox _removeGps = new();
	private readonly ComboBox _subfolder = new();
	private readonly Label _outputExample = new();
	private readonly Label _destination = new();
	/// <summary>
	/// An empty or whitespace path means converted files go next to the original, as
	/// ShowDestination displays.
	/// </summary>
	private string _destinationPath = "";
	/// <summary>
	/// Carried across subfolder mode changes and saved as OneFolderName. OnSubfolderChanged may
	/// rewrite it when the mode changes.
	/// </summary>
	private string _oneFolderName = "AllToJPG";
	private readonly TextBox _feedbackMessage = new();
	private readonly TextBox _feedbackEmail = new();
	private readonly CheckBox _feedbackIncludeInfo = new();
	private readonly Button _feedbackSend = Theme.Primary("Send");
	private readonly Button _feedbackCopy = Theme.Secondary("Copy message");
	private readonly Button _feedbackMailto = Theme.Secondary("Open in email app");
	private readonly Label _feedbackStatus = new();
	private readonly FeedbackClient _feedback = new(null, null, null);
	private readonly RadioButton _clipOff = new();
	private readonly RadioButton _clipAsk = new();
	private readonly RadioButton _clipAuto = new();
	private readonly CheckBox _fixJfif = new();
	private readonly CheckBox _startup = new();
	private readonly CheckBox _notify = new();
	private readonly CheckBox _autoUpdates = new();
	private readonly Label _lastChecked = new();
	private readonly Label _updateStatus = new();
	private readonly Label _licenseHeadline = new();
	private readonly Label _licenseDetail = new();
	private readonly Panel _conversionPanel = new();
	private readonly Label _conversionText = new();
	private readonly Label _conversionFile = new();
	private readonly ProgressBar _conversionBar = new();
	private readonly LinkLabel _conversionLog = new();
	/// <summary>
	/// Docked to the bottom of the form, it holds the footer and, above it, the conversion strip.
	/// Its height is the footer height plus the strip height while the strip is visible.
	/// </summary>
	private readonly Panel _bottomStack = new();

	public SettingsForm(AppHost host)
	{
		_host = host;
		Text = "AllToJPG settings";
		Font = Theme.Body;
		// File drops anywhere on the form go through OnDragEnter, which allows only file lists,
		// and OnDrop, which starts a batch.
		AllowDrop = true;
		DragEnter += OnDragEnter;
		DragDrop += (_, args) => OnDrop(args);
		BackColor = Theme.Paper;
		ForeColor = Theme.Ink;
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedSingle;
		MaximizeBox = false;
		ClientSize = new Size(900, 620);
		Icon = host.AppIcon;
		ShowIcon = true;
		ShowInTaskbar = true;
		// Created here, before BuildConversionPanel runs below, because that method wires its
		// Click handler and LayoutConversion reads its preferred size.
		_conversionCancel = Theme.Secondary("Cancel");

		// These host events may fire from worker threads. Each handler routes its UI work through
		// RunOnUi or BeginInvoke, and the FormClosed handler below removes them so the host stops
		// calling into a closed form.
		host.ConversionStarted += OnConversionStarted;
		host.ConversionProgress += OnConversionProgress;
		host.ConversionCancelling += OnConversionCancelling;
		host.ConversionFinished += OnBatchFinished;
		FormClosed += (_, _) =>
		{
			host.ConversionStarted -= OnConversionStarted;
			host.ConversionProgress -= OnConversionProgress;
			host.ConversionCancelling -= OnConversionCancelling;
			host.ConversionFinished -= OnBatchFinished;
			// Handle is only usable while the window handle exists. Setting the state to None with
			// zero of one clears any progress left on the taskbar button.
			if (IsHandleCreated)
			{
				TaskbarProgress.Set(Handle, 0, 1, TaskbarProgressState.None);
			}
		};

		// BuildHeader also assigns `_headerInfo` and `_headerStatus`, which PlaceHeaderStatus
		// positions later.
		Panel header = BuildHeader();
		Panel footer = BuildFooter(out Button save, out Button close);
		Panel conversion = BuildConversionPanel();

		Panel nav = new()
		{
			Dock = DockStyle.Left,
			Width = 228,
			BackColor = Theme.Card
		};
		Panel content = new()
		{
			Dock = DockStyle.Fill,
			BackColor = Theme.Paper,
			Padding = new Padding(16, 12, 16, 8)
		};

		// The order of these calls fixes each page's index: 0 Folders, 1 Output, 2 Clipboard &
		// Windows, 3 License, 4 Updates, 5 About and 6 Feedback. It must match the names array
		// below and FeedbackPageIndex.
		_pages.Add(BuildFolders());
		_pages.Add(BuildOutput());
		_pages.Add(BuildClipboardWindows());
		_pages.Add(BuildLicense());
		_pages.Add(BuildUpdates());
		_pages.Add(BuildAbout());
		_pages.Add(BuildFeedback());

		string[] names =
		[
			"Folders",
			"Output",
			"Clipboard & Windows",
			"License",
			"Updates",
			"About",
			"Feedback"
		];

		// The loop pairs each name with the page at the same index and shows only page 0. Nav
		// buttons are stacked 46 px apart, so the seventh button, i = 6, sits at top 12 + 276 =
		// 288.
		for (int i = 0; i < names.Length; i++)
		{
			_pages[i].Dock = DockStyle.Fill;
			_pages[i].Visible = i == 0;
			content.Controls.Add(_pages[i]);

			// A for loop shares one variable across iterations, so each click lambda captures its
			// own copy instead of `i`. Capturing `i` would give every button the final value of 7.
			int index = i;
			Button item = new()
			{
				Text = names[i],
				Bounds = new Rectangle(8, 12 + (i * 46), 212, 40),
				FlatStyle = FlatStyle.Flat,
				Font = Theme.Body,
				TextAlign = ContentAlignment.MiddleLeft,
				Padding = new Padding(10, 0, 0, 0),
				Cursor = Cursors.Hand,
				UseMnemonic = false
			};
			item.FlatAppearance.BorderSize = 0;
			item.Click += (_, _) => ShowPage(index);
			nav.Controls.Add(item);
			_nav.Add(item);
		}

		footer.Dock = DockStyle.Bottom;
		conversion.Dock = DockStyle.Top;

		// The stack starts at footer height only. ReserveConversion enlarges it when the strip is
		// shown.
		_bottomStack.Dock = DockStyle.Bottom;
		_bottomStack.Height = FooterHeight;
		_bottomStack.BackColor = Theme.Paper;
		// WinForms docks controls starting from the last one added, so the footer claims the
		// bottom edge first and the strip docked to Top fills the space above it.
		_bottomStack.Controls.Add(conversion);
		_bottomStack.Controls.Add(footer);

		// The same reverse order applies here. The header is docked first across the full width,
		// then the bottom stack, then the nav column on the left, and the content panel fills what
		// remains.
		Controls.Add(content);
		Controls.Add(nav);
		Controls.Add(_bottomStack);
		Controls.Add(header);

		// Enter triggers Save and Escape triggers Close, whose Click handler calls Close() and so
		// goes through the unsaved-changes prompt.
		AcceptButton = save;
		CancelButton = close;

		// LoadFromSettings runs last, after every control and handler exists. Its checked and
		// selected changes therefore fire the handlers while `_loading` is still true.
		ShowPage(0);
		LoadFromSettings();

		// By Shown the header has real sizes, so the status and buy button can be placed. A batch
		// that began before the form existed never raised ConversionStarted here, so its progress
		// is shown now.
		Shown += (_, _) =>
		{
			PlaceHeaderStatus();
			if (_host.IsConverting)
			{
				ShowConversion(_host.CurrentProgress);
			}
		};

		// Changed refreshes the license labels, and the handler is removed on close like the
		// conversion events.
		_host.Changed += OnHostChanged;
		FormClosed += (_, _) => _host.Changed -= OnHostChanged;
	}

	private Panel BuildHeader()
	{
		Panel header = new()
		{
			Dock = DockStyle.Top,
			Height = HeaderHeight,
			BackColor = Theme.Header
		};

		// This is the x position for the descriptive header text: right of the logo when one
		// loads, otherwise a fixed offset after the text title.
		int titleLeft = 22;
		Bitmap? logo = BrandImages.LogoOnDark(HeaderLogoHeight);
		if (logo is not null)
		{
			// The logo is centred vertically. A 60 px tall image in the 100 px header gets a top
			// of (100 - 60) / 2 = 20.
			PictureBox logoBox = new()
			{
				Image = logo,
				SizeMode = PictureBoxSizeMode.Normal,
				Size = logo.Size,
				BackColor = Theme.Header,
				Location = new Point(20, (HeaderHeight - logo.Height) / 2),
				TabStop = false,
				AccessibleName = "AllToJPG"
			};
			header.Controls.Add(logoBox);
			titleLeft = logoBox.Right + 22;
		}
		else
		{
			header.Controls.Add(new Label
			{
				Text = "AllToJPG",
				Font = Theme.Title,
				ForeColor = Color.White,
				BackColor = Theme.Header,
				AutoSize = true,
				Location = new Point(20, 32),
				UseMnemonic = false
			});
			titleLeft = 170;
		}

		// The label starts at top 0. CenterHeaderInfo then sets its top from the wrapped height at
		// a 380 px width.
		_headerInfo = Wrap(
			"Turn WebP, AVIF, HEIC, HEIF, JFIF, TIFF, BMP and RAW (CR2, CR3, NEF, ARW, RAF) into files you can open and upload. PNG and GIF optional.",
			Theme.Small,
			Color.FromArgb(214, 228, 222),
			Theme.Header,
			380,
			new Point(titleLeft, 0));
		CenterHeaderInfo(380);
		header.Controls.Add(_headerInfo);

		_headerStatus.Font = Theme.Small;
		_headerStatus.ForeColor = Color.FromArgb(214, 228, 222);
		_headerStatus.BackColor = Theme.Header;
		_headerStatus.AutoSize = true;
		_headerStatus.UseMnemonic = false;
		// This is a provisional spot. PlaceHeaderStatus moves the label once its size and the
		// header width are known.
		_headerStatus.Location = new Point(560, 18);
		header.Controls.Add(_headerStatus);

		_headerBuy.Text = UiText.BuyButton;
		_headerBuy.AutoSize = true;
		_headerBuy.FlatStyle = FlatStyle.Flat;
		_headerBuy.BackColor = Theme.Accent;
		_headerBuy.ForeColor = Color.White;
		_headerBuy.Font = Theme.Small;
		_headerBuy.Cursor = Cursors.Hand;
		_headerBuy.Padding = new Padding(10, 3, 10, 3);
		_headerBuy.UseMnemonic = false;
		_headerBuy.UseVisualStyleBackColor = false;
		_headerBuy.FlatAppearance.BorderSize = 0;
		_headerBuy.Click += (_, _) => _host.OpenCheckout();
		header.Controls.Add(_headerBuy);

		// Any header resize re-stacks the status and buy button against the right edge and narrows
		// the info text to fit.
		header.Resize += (_, _) => PlaceHeaderStatus();

		// A 4 px accent strip docked along the bottom of the header.
		header.Controls.Add(new Panel
		{
			Dock = DockStyle.Bottom,
			Height = 4,
			BackColor = Theme.Accent
		});

		return header;
	}

	private Panel BuildFooter(out Button save, out Button close)
	{
		Panel footer = new()
		{
			Dock = DockStyle.Bottom,
			Height = FooterHeight,
			BackColor = Theme.Paper
		};
		// Draws a one-pixel separator along the footer's top edge.
		footer.Paint += (_, e) =>
		{
			using Pen pen = new(Theme.Line);
			e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
		};

		// These starting positions use the panel's width at creation. The Resize handler below
		// recomputes both buttons once docking gives the footer its real width.
		close = Theme.Secondary("Close");
		close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		close.Location = new Point(footer.Width - 110, 12);
		close.Click += (_, _) => Close();

		save = Theme.Primary("Save");
		save.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		save.Location = new Point(footer.Width - 230, 12);
		save.Click += (_, _) => SaveFromUi();

		// Lambdas cannot capture out parameters, so the buttons are copied into locals for the
		// Resize handler.
		Button saveButton = save;
		Button closeButton = close;
		footer.Resize += (_, _) =>
		{
			// The close button stays 16 px from the right edge and save sits 8 px to its left. In
			// a 900 px footer with 90 px buttons, close lands at 794 and save at 696.
			closeButton.Left = footer.Width - closeButton.Width - 16;
			saveButton.Left = closeButton.Left - saveButton.Width - 8;
		};

		footer.Controls.Add(save);
		footer.Controls.Add(close);
		return footer;
	}

	private Panel BuildConversionPanel()
	{
		_conversionPanel.Dock = DockStyle.Top;
		_conversionPanel.Height = ProgressHeight;
		// The strip stays hidden until ReserveConversion shows it for progress or a summary.
		_conversionPanel.Visible = false;
		_conversionPanel.BackColor = Theme.Card;
		_conversionPanel.Paint += (_, e) =>
		{
			using Pen pen = new(Theme.Line);
			e.Graphics.DrawLine(pen, 0, 0, _conversionPanel.Width, 0);
		};

		_conversionText.AutoSize = false;
		_conversionText.Font = Theme.Section;
		_conversionText.ForeColor = Theme.Ink;
		_conversionText.BackColor = Theme.Card;
		_conversionText.Location = new Point(16, 10);
		_conversionText.Size = new Size(ContentWidth, 22);
		_conversionText.UseMnemonic = false;

		_conversionBar.Location = new Point(16, 36);
		_conversionBar.Size = new Size(ContentWidth, 16);
		_conversionBar.Minimum = 0;
		// The bar works in whole percent. ShowConversion clamps each value into this 0..100 range.
		_conversionBar.Maximum = 100;

		_conversionFile.AutoSize = false;
		_conversionFile.AutoEllipsis = true;
		_conversionFile.ForeColor = Theme.Muted;
		_conversionFile.BackColor = Theme.Card;
		_conversionFile.Location = new Point(16, 58);
		// This 740 px width is replaced by LayoutConversion, which gives the file label the bar's
		// width.
		_conversionFile.Size = new Size(740, 20);
		_conversionFile.UseMnemonic = false;

		_conversionCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		// Cancel only asks the host. The host's ConversionCancelling event then disables the
		// button and shows "Cancelling…".
		_conversionCancel.Click += (_, _) => _host.CancelConversion();

		_conversionLog.Text = "see the log";
		_conversionLog.AutoSize = true;
		_conversionLog.Font = Theme.Section;
		_conversionLog.LinkColor = Theme.Accent;
		_conversionLog.ActiveLinkColor = Theme.Ink;
		_conversionLog.VisitedLinkColor = Theme.Accent;
		_conversionLog.BackColor = Theme.Card;
		_conversionLog.LinkBehavior = LinkBehavior.HoverUnderline;
		_conversionLog.UseMnemonic = false;
		_conversionLog.Visible = false;
		_conversionLog.Cursor = Cursors.Hand;
		_conversionLog.LinkClicked += (_, _) => _host.OpenLog();

		// The log link starts hidden. Only ShowSummary reveals it, when the summary text contains
		// the log phrase.
		_conversionPanel.Controls.Add(_conversionLog);
		_conversionPanel.Resize += (_, _) => LayoutConversion();
		_conversionPanel.Controls.Add(_conversionText);
		_conversionPanel.Controls.Add(_conversionBar);
		_conversionPanel.Controls.Add(_conversionFile);
		_conversionPanel.Controls.Add(_conversionCancel);
		LayoutConversion();
		return _conversionPanel;
	}

	private void LayoutConversion()
	{
		// The Cancel button is right-aligned with a 16 px margin, and the bar stretches to 12 px
		// short of it. With a 900 px panel and a 75 px button, Cancel's left edge is 809 and the
		// bar width is 809 - 12 - 16 = 781.
		int pad = LogicalToDeviceUnits(16);
		int gap = LogicalToDeviceUnits(12);
		Size cancelSize = _conversionCancel.GetPreferredSize(Size.Empty);
		_conversionCancel.Size = cancelSize;
		_conversionCancel.Left = Math.Max(pad, _conversionPanel.ClientSize.Width - cancelSize.Width - pad);
		// This centres the button on the bar: bar top 36, bar height 16 and button height 30 give
		// 36 + (16 - 30) / 2 = 29. Math.Max keeps the result from going above the panel.
		_conversionCancel.Top = Math.Max(0, _conversionBar.Top + ((_conversionBar.Height - cancelSize.Height) / 2));
		// The bar never shrinks below 80 px, even when the panel is narrower than the button
		// needs. The text and file labels are kept the same width as the bar.
		_conversionBar.Width = Math.Max(LogicalToDeviceUnits(80), _conversionCancel.Left - gap - _conversionBar.Left);
		_conversionText.Width = _conversionBar.Width;
		_conversionFile.Width = _conversionBar.Width;
	}

	/// <summary>
	/// Mono's WinForms has no Control.LogicalToDeviceUnits and draws at 96 dpi, so a logical unit
	/// is a device unit.
	/// </summary>
	private static int LogicalToDeviceUnits(int value) => value;

	private void OnConversionStarted()
	{
		// The event carries no value, so the current progress is read from the host when the
		// queued call runs.
		RunOnUi(() => ShowConversion(_host.CurrentProgress));
	}

	private void OnConversionProgress(BatchProgress value)
	{
		RunOnUi(() => ShowConversion(value));
	}

	private void OnConversionCancelling()
	{
		RunOnUi(() =>
		{
			// The check happens inside the UI callback because the batch may finish before the
			// callback runs. Without it, a stale "Cancelling…" would replace the finished summary.
			if (_host.IsConverting)
			{
				_conversionPanel.Visible = true;
				_conversionText.Text = "Cancelling…";
				_conversionCancel.Enabled = false;
				UpdateTaskbar(_host.CurrentProgress);
			}
		});
	}

	private void ShowConversion(BatchProgress value)
	{
		// These lines undo the summary layout: they restore the bar, file label and Cancel, hide
		// the log link, and return the text to a fixed size at its progress position.
		_conversionBar.Visible = true;
		_conversionFile.Visible = true;
		_conversionCancel.Visible = true;
		_conversionLog.Visible = false;
		_conversionText.AutoSize = false;
		_conversionText.Location = new Point(16, 10);
		LayoutConversion();
		_conversionCancel.Enabled = !_host.ConversionCancelRequested;
		// Once a cancel is requested, that state wins over the progress text, and Cancel stays
		// disabled until the next batch.
		_conversionText.Text = _host.ConversionCancelRequested ? "Cancelling…" : value.ToString();
		// An empty file name leaves the previously shown file in place instead of blanking the
		// label.
		if (!string.IsNullOrEmpty(value.CurrentFile))
		{
			_conversionFile.Text = value.CurrentFile;
		}

		_conversionBar.Value = Math.Clamp(value.Percentage, _conversionBar.Minimum, _conversionBar.Maximum);
		// Each update re-reserves the full progress height, in case a summary had shrunk the strip
		// to 44 px.
		ReserveConversion(ProgressHeight);
		UpdateTaskbar(value);
	}

	private void ShowSummary(string summary)
	{
		_conversionBar.Visible = false;
		_conversionFile.Visible = false;
		_conversionCancel.Visible = false;
		_conversionText.AutoSize = true;
		// The summary wraps at the panel width minus 180 px, with a floor of 200 px, leaving room
		// for the log link.
		_conversionText.MaximumSize = new Size(Math.Max(200, _conversionPanel.Width - 180), 0);
		_conversionText.Location = new Point(16, 12);

		const string LogPhrase = "see the log";
		// When the summary contains the log phrase, the label shows only the text before it and
		// the link label takes its place. "2 converted, 1 failed, see the log" becomes the label
		// "2 converted, 1 failed," followed by the link.
		int phrase = summary.IndexOf(LogPhrase, StringComparison.Ordinal);
		if (phrase >= 0)
		{
			_conversionText.Text = summary[..phrase].TrimEnd();
			_conversionLog.Visible = true;
			// The link starts 6 px after the measured width of the shortened label, on the same 12
			// px line.
			_conversionLog.Location = new Point(16 + _conversionText.PreferredSize.Width + 6, 12);
		}
		else
		{
			_conversionText.Text = summary;
			_conversionLog.Visible = false;
		}

		// Showing a summary also ends the taskbar progress, because no batch is running any more.
		ReserveConversion(SummaryHeight);
		if (IsHandleCreated)
		{
			TaskbarProgress.Set(Handle, 0, 1, TaskbarProgressState.None);
		}
	}

	private void HideConversion()
	{
		_conversionPanel.Visible = false;
		_conversionLog.Visible = false;
		_conversionFile.Text = "";
		_conversionCancel.Enabled = true;
		_bottomStack.Height = FooterHeight;
		if (IsHandleCreated)
		{
			TaskbarProgress.Set(Handle, 0, 1, TaskbarProgressState.None);
		}
	}

	private void ReserveConversion(int height)
	{
		_conversionPanel.Height = height;
		_conversionPanel.Visible = true;
		// The stack grows by the strip height, for example 58 + 88 = 146 px. PerformLayout
		// re-docks the form so the content area shrinks to match.
		_bottomStack.Height = FooterHeight + height;
		PerformLayout();
	}

	private void UpdateTaskbar(BatchProgress value)
	{
		// Handle is only valid once the window exists. Before that, progress is simply not
		// mirrored on the taskbar.
		if (!IsHandleCreated)
		{
			return;
		}

		// Priority order: a requested cancel shows as paused, otherwise any failure in the batch
		// shows as error, otherwise normal.
		TaskbarProgressState state = _host.ConversionCancelRequested
			? TaskbarProgressState.Paused
			: _host.ConversionHasFailure
				? TaskbarProgressState.Error
				: TaskbarProgressState.Normal;
		// Total is floored at 1 so an empty batch still passes a nonzero maximum. Completed is
		// clamped into 0..Total; with Total 0 both become 0 of 1.
		ulong total = (ulong)Math.Max(value.Total, 1);
		ulong completed = (ulong)Math.Clamp(value.Completed, 0, value.Total);
		TaskbarProgress.Set(Handle, completed, total, state);
	}

	private void RunOnUi(Action action)
	{
		// Work is dropped when the form is closed or has no handle yet. Callers such as the Shown
		// handler catch up with the current state later.
		if (IsDisposed || !IsHandleCreated)
		{
			return;
		}

		if (InvokeRequired)
		{
			try
			{
				// BeginInvoke queues the action on the UI thread without blocking the caller. It
				// throws InvalidOperationException if the handle is destroyed between the check
				// above and this call, and that case is ignored.
				BeginInvoke(action);
			}
			catch (InvalidOperationException)
			{
			}
		}
		else
		{
			action();
		}
	}

	private Panel BuildFolders()
	{
		Panel page = Page();
		// `y` is the running top of the next control. Line adds a label and returns the next top,
		// including a 10 px gap.
		int y = 4;

		y = Line(page, Wrap("New WebP, AVIF, HEIC, HEIF, JFIF, TIFF, BMP and RAW (CR2, CR3, NEF, ARW, RAF) files in these folders are converted when the download finishes. PNG and GIF too if you turn that on under Output.", Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)), y);

		StyleCheck(_watchDownloads, "Watch the Downloads folder");
		_watchDownloads.Location = new Point(4, y);
		page.Controls.Add(_watchDownloads);
		y += 30;

		_downloadsPath.Font = Theme.Small;
		_downloadsPath.ForeColor = Theme.Muted;
		_downloadsPath.BackColor = Theme.Paper;
		_downloadsPath.AutoSize = true;
		_downloadsPath.MaximumSize = new Size(ContentWidth, 0);
		_downloadsPath.Location = new Point(26, y);
		page.Controls.Add(_downloadsPath);
		y += 28;

		page.Controls.Add(new Label
		{
			Text = "Also watch",
			Font = Theme.Body,
			ForeColor = Theme.Ink,
			BackColor = Theme.Paper,
			AutoSize = true,
			Location = new Point(4, y)
		});
		y += 26;

		_folders.Location = new Point(4, y);
		_folders.Size = new Size(ContentWidth, 120);
		_folders.BorderStyle = BorderStyle.FixedSingle;
		_folders.IntegralHeight = false;
		page.Controls.Add(_folders);
		// The list is 120 px tall, so the buttons start 8 px below it.
		y += 128;

		Button add = Theme.Secondary("Add folder");
		add.Location = new Point(4, y);
		add.Click += (_, _) => AddFolder();

		Button remove = Theme.Secondary("Remove");
		remove.Location = new Point(130, y);
		remove.Click += (_, _) =>
		{
			// SelectedItem is null when nothing is selected, so Remove does nothing and the form
			// stays clean.
			if (_folders.SelectedItem is string item)
			{
				_folders.Items.Remove(item);
				MarkDirty();
			}
		};

		Button convert = Theme.Secondary("Convert files already here");
		convert.Location = new Point(240, y);
		convert.Click += (_, _) => ConvertWatchedFiles();

		page.Controls.Add(add);
		page.Controls.Add(remove);
		page.Controls.Add(convert);
		y += 46;

		_batchStatus.Font = Theme.Small;
		_batchStatus.ForeColor = Theme.Muted;
		_batchStatus.BackColor = Theme.Paper;
		_batchStatus.AutoSize = true;
		_batchStatus.MaximumSize = new Size(ContentWidth, 0);
		_batchStatus.Location = new Point(4, y);
		page.Controls.Add(_batchStatus);

		return page;
	}

	private Panel BuildOutput()
	{
		Panel page = Page();
		// AutoScroll lets the page scroll when its controls extend below the visible content area.
		page.AutoScroll = true;
		int y = 4;

		y = Line(page, SectionTitle("Save location", y), y);
		y = Line(page, Wrap("Save converted files to", Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)), y);

		_destination.AutoSize = true;
		_destination.MaximumSize = new Size(ContentWidth, 0);
		_destination.BackColor = Theme.Paper;
		_destination.ForeColor = Theme.Muted;
		_destination.UseMnemonic = false;
		y = Line(page, _destination, y);

		Button choose = Theme.Secondary("Choose folder");
		choose.Location = new Point(4, y);
		choose.Click += (_, _) => ChooseDestination();

		Button clear = Theme.Secondary("Clear");
		// Clear sits just past the Choose button: a left of 4, plus Choose's preferred width, plus
		// a 12 px gap.
		clear.Location = new Point(choose.PreferredSize.Width + 16, y);
		clear.Click += (_, _) =>
		{
			_destinationPath = "";
			ShowDestination();
			MarkDirty();
		};

		page.Controls.Add(choose);
		page.Controls.Add(clear);
		y += 44;

		page.Controls.Add(new Label
		{
			Text = "Save to subfolder",
			AutoSize = true,
			BackColor = Theme.Paper,
			ForeColor = Theme.Ink,
			Location = new Point(4, y + 4)
		});
		_subfolder.DropDownStyle = ComboBoxStyle.DropDownList;
		_subfolder.Width = 300;
		_subfolder.Location = new Point(110, y);
		// Items are added in the same order as SubfolderOptions.Choices, so a combo index maps to
		// a mode through ModeAt and back through IndexOf.
		_subfolder.Items.Clear();
		foreach ((_, string label) in SubfolderOptions.Choices)
		{
			_subfolder.Items.Add(label);
		}

		_subfolder.SelectedIndexChanged += (_, _) => OnSubfolderChanged();
		page.Controls.Add(_subfolder);
		y += 32;

		_outputExample.AutoSize = true;
		_outputExample.MaximumSize = new Size(620, 0);
		_outputExample.Font = Theme.Small;
		_outputExample.ForeColor = Theme.Muted;
		_outputExample.BackColor = Theme.Paper;
		_outputExample.UseMnemonic = false;
		y = Line(page, _outputExample, y);

		y = Line(page, Wrap("Output format", Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)), y);
		StyleRadio(_jpeg, "JPG");
		StyleRadio(_png, "PNG");
		_jpeg.Location = new Point(4, y);
		_png.Location = new Point(100, y);
		page.Controls.Add(_jpeg);
		page.Controls.Add(_png);
		y += 32;

		y = Line(page, Wrap("JPG is smaller. PNG is used when the picture has transparency. Animated WebP is saved as a GIF.", Theme.Small, Theme.Muted, Theme.Paper, 620, new Point(4, y)), y);

		page.Controls.Add(new Label
		{
			Text = "JPG quality",
			AutoSize = true,
			BackColor = Theme.Paper,
			ForeColor = Theme.Ink,
			Location = new Point(4, y + 8)
		});

		_quality.Minimum = 1;
		_quality.Maximum = 100;
		_quality.TickFrequency = 10;
		_quality.AutoSize = false;
		_quality.Location = new Point(110, y);
		_quality.Size = new Size(280, 45);
		_quality.BackColor = Theme.Paper;
		// The number label follows the slider. MarkDirty ignores the change made while loading.
		_quality.ValueChanged += (_, _) =>
		{
			_qualityValue.Text = _quality.Value.ToString();
			MarkDirty();
		};
		_qualityValue.AutoSize = true;
		_qualityValue.BackColor = Theme.Paper;
		_qualityValue.Location = new Point(400, y + 10);

		// Quality only applies to JPG, so the slider and its number are disabled while PNG is
		// chosen. Both radios also mark the form dirty through StyleRadio.
		_png.CheckedChanged += (_, _) => _quality.Enabled = _qualityValue.Enabled = !_png.Checked;
		page.Controls.Add(_quality);
		page.Controls.Add(_qualityValue);
		y += 56;

		StyleCheck(_animation, "Keep a GIF when the original is animated");
		_animation.Location = new Point(4, y);
		page.Controls.Add(_animation);
		y += 32;

		StyleCheck(_pngGif, "Also convert PNG and GIF (transparency becomes white, GIFs keep the first frame)");
		_pngGif.Location = new Point(4, y);
		page.Controls.Add(_pngGif);
		y += 32;

		StyleCheck(_deleteOriginal, "Move the original to the Recycle Bin after a successful conversion");
		_deleteOriginal.Location = new Point(4, y);
		page.Controls.Add(_deleteOriginal);
		y += 32;

		StyleCheck(_previewRaw, "Preview RAW files before converting");
		_previewRaw.Location = new Point(4, y);
		page.Controls.Add(_previewRaw);
		y += 36;

		page.Controls.Add(new Label
		{
			Text = "Resize",
			AutoSize = true,
			BackColor = Theme.Paper,
			ForeColor = Theme.Ink,
			Location = new Point(4, y + 4)
		});
		_resize.DropDownStyle = ComboBoxStyle.DropDownList;
		_resize.Width = 300;
		_resize.Location = new Point(110, y);
		_resize.Items.Clear();
		// Combo indexes line up with ResizeOptions.Choices, which both CurrentMaxLongEdge and
		// SaveFromUi index into.
		foreach ((_, string label) in ResizeOptions.Choices)
		{
			_resize.Items.Add(label);
		}

		// A resize change can enable or disable the size-in-name box and alters the example path,
		// so both are refreshed before marking dirty.
		_resize.SelectedIndexChanged += (_, _) =>
		{
			UpdateResizeDependent();
			MarkDirty();
		};
		page.Controls.Add(_resize);
		y += 36;

		y = Line(page, Wrap("Large pictures are scaled down with high-quality resampling. Smaller pictures are never enlarged.", Theme.Small, Theme.Muted, Theme.Paper, 620, new Point(4, y)), y);

		StyleCheck(_addSizeToName, "Add size to file name (e.g. photo-1920.jpg)");
		_addSizeToName.Location = new Point(4, y);
		// This second handler refreshes the example path. StyleCheck has already hooked MarkDirty
		// for this box.
		_addSizeToName.CheckedChanged += (_, _) => UpdateOutputExample();
		page.Controls.Add(_addSizeToName);
		y += 32;

		StyleCheck(_removeGps, "Remove GPS location from converted pictures");
		_removeGps.Location = new Point(4, y);
		page.Controls.Add(_removeGps);
		y += 36;

		Line(page, Wrap("JPG, PNG, and GIF go to the folder above. The original stays put unless you turn on delete.", Theme.Small, Theme.Muted, Theme.Paper, 620, new Point(4, y)), y);

		return page;
	}

	private Panel BuildClipboardWindows()
	{
		Panel page = Page();
		int y = 4;

		// The section title spells the word "and" where the nav button shows "&".
		y = Line(page, SectionTitle("Clipboard & Windows".Replace("&", "and", StringComparison.Ordinal), y), y);
		y = Line(page, Wrap("Turn an image you copy (WebP, AVIF or HEIC files, or \"Copy image\" in a web browser) into a JPG. The JPG is saved to your output folder (or Downloads) and put on the clipboard, ready to paste.", Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)), y);

		// The three radios share this page panel, which makes them one mutually exclusive group.
		// They stay separate from the JPG and PNG radios, which live on the Output page panel.
		foreach ((RadioButton radio, string text) in new[]
		{
			(_clipOff, "Leave the clipboard alone"),
			(_clipAsk, "Ask me"),
			(_clipAuto, "Convert automatically")
		})
		{
			StyleRadio(radio, text);
			radio.Location = new Point(4, y);
			page.Controls.Add(radio);
			y += 28;
		}

		y += 8;
		y = Line(page, SectionTitle("Windows", y), y);
		y = Line(page, Wrap("Both options are per-user. AllToJPG does not ask for administrator rights.", Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)), y);
		StyleCheck(_fixJfif, "Keep Windows saving JPEGs as .jpg instead of .jfif");
		_fixJfif.Location = new Point(4, y);
		page.Controls.Add(_fixJfif);
		y += 28;
		y = Line(page, Wrap("Re-applied if Windows changes the MIME mapping back. Turning this off stops the keeper. It does not restore .jfif.", Theme.Small, Theme.Muted, Theme.Paper, 600, new Point(26, y)), y);

		StyleCheck(_startup, "Start AllToJPG when Windows starts");
		_startup.Location = new Point(4, y);
		page.Controls.Add(_startup);
		y += 30;

		StyleCheck(_notify, "Show a notification after each conversion");
		_notify.Location = new Point(4, y);
		page.Controls.Add(_notify);

		return page;
	}

	private Panel BuildLicense()
	{
		Panel page = Page();
		int y = 4;

		y = Line(page, Wrap(UiText.LicenseIntro, Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)), y);

		_licenseHeadline.Font = Theme.Section;
		_licenseHeadline.ForeColor = Theme.Ink;
		_licenseHeadline.BackColor = Theme.Paper;
		_licenseHeadline.AutoSize = true;
		_licenseHeadline.MaximumSize = new Size(ContentWidth, 0);
		_licenseHeadline.Location = new Point(4, y);
		page.Controls.Add(_licenseHeadline);
		y += 32;

		_licenseDetail.Font = Theme.Small;
		_licenseDetail.ForeColor = Theme.Muted;
		_licenseDetail.BackColor = Theme.Paper;
		_licenseDetail.AutoSize = true;
		_licenseDetail.MaximumSize = new Size(ContentWidth, 0);
		_licenseDetail.Location = new Point(4, y);
		page.Controls.Add(_licenseDetail);
		y += 36;

		y = Line(page, Wrap("One-time payment. Unlimited conversions. No per-file fees.", Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)), y);

		// The price label wraps at the content width. The next row starts below its wrapped height
		// plus 12 px.
		Label price = PriceLine.Create(ContentWidth, Theme.Paper);
		price.Location = new Point(4, y);
		page.Controls.Add(price);
		y += price.GetPreferredSize(new Size(ContentWidth, 0)).Height + 12;

		// The red notice appears when either the checkout link or the product id is not
		// configured.
		if (!CheckoutLinks.IsConfigured || !CheckoutLinks.ProductIdConfigured)
		{
			y = Line(
				page,
				Wrap(
					"Store ids are still placeholders in StoreConfig. Set the checkout URL and product id before you sell this build.",
				Theme.Small,
				Theme.Danger,
				Theme.Paper,
				620,
				new Point(4, y)),
				y);
		}

		Button enter = Theme.Primary("Enter license key");
		enter.Location = new Point(4, y);
		// The key dialog is modal, and the labels are refreshed after it closes because entering a
		// key can change the entitlement.
		enter.Click += (_, _) =>
		{
			using LicenseForm form = new(_host, _host.Entitlement.Detail);
			form.ShowDialog(this);
			RefreshLicenseLabels();
		};

		Button buy = Theme.Secondary(UiText.BuyButton);
		buy.Location = new Point(170, y);
		buy.Click += (_, _) => _host.OpenCheckout();

		Button deactivate = Theme.Secondary("Remove from this PC");
		deactivate.Location = new Point(430, y);
		// The async lambda awaits deactivation on the UI thread. A non-null result is a message to
		// show as a warning, and the labels are refreshed whether or not it failed.
		deactivate.Click += async (_, _) =>
		{
			if (MessageBox.Show(this, "Remove the license from this PC? You can activate it again later.", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
			{
				string? problem = await _host.DeactivateAsync();
				if (problem is not null)
				{
					MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}

				RefreshLicenseLabels();
			}
		};

		page.Controls.Add(enter);
		page.Controls.Add(buy);
		page.Controls.Add(deactivate);

		return page;
	}

	private Panel BuildUpdates()
	{
		Panel page = Page();
		int y = 4;

		y = Line(page, SectionTitle("Updates", y), y);

		// ToString(3) gives the major, minor and build parts. The literal is used only when the
		// assembly has no version.
		string current = typeof(SettingsForm).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
		y = Line(
			page,
			Wrap("Current version: " + current, Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)),
			y);

		_lastChecked.AutoSize = true;
		_lastChecked.MaximumSize = new Size(620, 0);
		_lastChecked.BackColor = Theme.Paper;
		_lastChecked.ForeColor = Theme.Muted;
		_lastChecked.UseMnemonic = false;
		_lastChecked.Location = new Point(4, y);
		y = Line(page, _lastChecked, y);

		Button check = Theme.Secondary("Check for updates");
		check.Location = new Point(4, y);
		check.Click += (_, _) => CheckForUpdatesNow();
		page.Controls.Add(check);
		_checkUpdates = check;

		_updateStatus.AutoSize = true;
		_updateStatus.MaximumSize = new Size(440, 0);
		_updateStatus.BackColor = Theme.Paper;
		_updateStatus.ForeColor = Theme.Muted;
		_updateStatus.UseMnemonic = false;
		// The status text sits to the right of the button, lined up 8 px lower.
		_updateStatus.Location = new Point(check.PreferredSize.Width + 20, y + 8);
		page.Controls.Add(_updateStatus);
		y += 52;

		StyleCheck(_autoUpdates, "Check for updates automatically");
		_autoUpdates.Location = new Point(4, y);
		page.Controls.Add(_autoUpdates);
		y += 30;

		Line(
			page,
			Wrap("AllToJPG checks at most once a day and always asks before installing. Updates are downloaded from talvevan.app and verified before they run.", Theme.Small, Theme.Muted, Theme.Paper, 600, new Point(26, y)),
			y);

		// The host raises this after any update check, including automatic ones, so the "Last
		// checked" line stays current while the form is open.
		_host.UpdateCheckRecorded += OnUpdateCheckRecorded;
		FormClosed += (_, _) => _host.UpdateCheckRecorded -= OnUpdateCheckRecorded;

		return page;
	}

	private void OnUpdateCheckRecorded()
	{
		// The event may come from another thread. It is marshalled unless the form has already
		// been disposed.
		if (IsDisposed)
		{
			return;
		}

		if (InvokeRequired)
		{
			BeginInvoke(new Action(ShowLastChecked));
		}
		else
		{
			ShowLastChecked();
		}
	}

	private void ShowLastChecked()
	{
		// A null value means no check has been recorded. Otherwise the time is shown in local time
		// with an invariant-culture pattern, so the month abbreviation and the 24-hour clock do
		// not depend on the user's locale.
		DateTimeOffset? value = _host.Settings.LastUpdateCheckUtc;
		_lastChecked.Text = "Last checked: " + (value is null
			? "Never"
			: value.Value.ToLocalTime().ToString("d MMM yyyy, HH:mm",
				CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// async void because it is called straight from a click. Every exception from the check is
	/// turned into Failed, so none escapes the handler.
	/// </summary>
	private async void CheckForUpdatesNow()
	{
		UpdateService? updates = _host.Updates;
		// Without an update service the form shows guidance text and does not disable the button.
		if (updates is null)
		{
			_updateStatus.Text = "Open AllToJPG from the Start menu to check for updates.";
			return;
		}

		// The button is disabled while the check runs so it cannot start twice from this form.
		if (_checkUpdates is not null)
		{
			_checkUpdates.Enabled = false;
		}

		_updateStatus.ForeColor = Theme.Muted;
		_updateStatus.Text = "Checking...";

		UpdateCheckOutcome outcome;
		try
		{
			outcome = await updates.CheckAsync(true, false);
		}
		catch (Exception)
		{
			outcome = UpdateCheckOutcome.Failed;
		}

		// The form may close while the check is awaited. In that case no control is touched
		// afterwards.
		if (IsDisposed)
		{
			return;
		}

		if (_checkUpdates is not null)
		{
			_checkUpdates.Enabled = true;
		}

		// Only Failed and DownloadFailed are drawn in the danger colour. Every other outcome uses
		// the muted colour.
		_updateStatus.ForeColor = outcome is UpdateCheckOutcome.Failed or UpdateCheckOutcome.DownloadFailed
			? Theme.Danger
			: Theme.Muted;
		_updateStatus.Text = UpdateStatusText(outcome);
		ShowLastChecked();
	}

	internal static string UpdateStatusText(UpdateCheckOutcome outcome)
	{
		// Any outcome not listed maps to an empty string, which clears the status label.
		return outcome switch
		{
			UpdateCheckOutcome.UpToDate => "You have the latest version.",
			UpdateCheckOutcome.Failed => "Couldn't check for updates.",
			UpdateCheckOutcome.NewVersionDeclined => "A new version is available. Click Check for updates to install it.",
			UpdateCheckOutcome.DownloadFailed => "The update couldn't be downloaded or verified.",
			UpdateCheckOutcome.Installing => "Starting the installer...",
			UpdateCheckOutcome.AlreadyChecking => "Already checking...",
			_ => ""
		};
	}

	private Panel BuildAbout()
	{
		Panel page = Page();
		int y = 4;

		string version = typeof(SettingsForm).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
		page.Controls.Add(new Label
		{
			Text = $"AllToJPG {version}",
			Font = Theme.Section,
			ForeColor = Theme.Ink,
			BackColor = Theme.Paper,
			AutoSize = true,
			Location = new Point(4, y)
		});
		y += 36;

		y = Line(page, Wrap("AllToJPG converts WebP, AVIF, HEIC, HEIF, JFIF, TIFF, BMP and RAW (CR2, CR3, NEF, ARW, RAF) into files you can open and upload, plus PNG and GIF if you turn that on. Conversion stays on this PC.", Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)), y);

		const string promoText = "More of our apps at talvevan.app — check it out";
		LinkLabel promo = new()
		{
			Text = promoText,
			Font = Theme.Small,
			ForeColor = Theme.Muted,
			LinkColor = Theme.Accent,
			ActiveLinkColor = Theme.Ink,
			VisitedLinkColor = Theme.Accent,
			BackColor = Theme.Paper,
			AutoSize = true,
			MaximumSize = new Size(ContentWidth, 0),
			Location = new Point(4, y),
			LinkBehavior = LinkBehavior.HoverUnderline,
			UseMnemonic = false
		};
		const string brand = "talvevan.app";
		// Only the site-name part of the sentence is clickable. The link range starts where
		// IndexOf finds that name and spans its length.
		int linkStart = promoText.IndexOf(brand, StringComparison.Ordinal);
		promo.Links.Clear();
		promo.Links.Add(linkStart, brand.Length);
		promo.LinkClicked += (_, _) =>
			Process.Start(new ProcessStartInfo("https://talvevan.app") { UseShellExecute = true });
		page.Controls.Add(promo);
		// The larger of the preferred wrapped height and the current height is used, plus a 10 px
		// gap.
		y += Math.Max(promo.GetPreferredSize(new Size(ContentWidth, 0)).Height, promo.Height) + 10;

		y = Line(page, Wrap("One-time payment. Unlimited conversions. No per-file fees.", Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)), y);
		Label price = PriceLine.Create(ContentWidth, Theme.Paper);
		price.Location = new Point(4, y);
		page.Controls.Add(price);
		y += price.GetPreferredSize(new Size(ContentWidth, 0)).Height + 16;

		LinkLabel log = new()
		{
			Text = "Open log",
			AutoSize = true,
			Location = new Point(4, y),
			LinkColor = Theme.Accent,
			ActiveLinkColor = Theme.Ink
		};
		log.LinkClicked += (_, _) => _host.OpenLog();
		page.Controls.Add(log);
		y += 32;

		y = Line(page, Wrap("Image decoding uses Magick.NET and ImageMagick. LibRaw is included under CDDL-1.0. Those licenses sit next to AllToJPG.exe.", Theme.Small, Theme.Muted, Theme.Paper, 620, new Point(4, y)), y);

		Button magick = Theme.Secondary("Open third-party notices");
		magick.Location = new Point(4, y);
		// OpenBundled tries the names in order and opens only the first one that exists.
		magick.Click += (_, _) => OpenBundled("THIRD_PARTY_NOTICES.md", "Magick.NET-Notice.txt");

		Button libraw = Theme.Secondary("Open LibRaw CDDL-1.0");
		libraw.Location = new Point(magick.PreferredSize.Width + 16, y);
		libraw.Click += (_, _) => OpenBundled("LibRaw-CDDL-1.0.txt");

		page.Controls.Add(magick);
		page.Controls.Add(libraw);
		return page;
	}

	private Panel BuildFeedback()
	{
		Panel page = Page();
		page.AutoScroll = true;
		int y = 4;

		y = Line(page, SectionTitle("Feedback", y), y);
		y = Line(
			page,
			Wrap("If something isn't working, or you'd like a change, write a message here. It goes to support and we read every one.", Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)),
			y);

		y = Line(
			page,
			Wrap("Your message", Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)),
			y);
		_feedbackMessage.Multiline = true;
		_feedbackMessage.ScrollBars = ScrollBars.Vertical;
		_feedbackMessage.AcceptsReturn = true;
		_feedbackMessage.Location = new Point(4, y);
		_feedbackMessage.Size = new Size(620, 140);
		_feedbackMessage.BackColor = Color.White;
		_feedbackMessage.ForeColor = Theme.Ink;
		page.Controls.Add(_feedbackMessage);
		y += 150;

		y = Line(
			page,
			Wrap("Your email (optional, if you'd like a reply)", Theme.Body, Theme.Ink, Theme.Paper, 620, new Point(4, y)),
			y);
		_feedbackEmail.Location = new Point(4, y);
		_feedbackEmail.Width = 400;
		_feedbackEmail.BackColor = Color.White;
		_feedbackEmail.ForeColor = Theme.Ink;
		page.Controls.Add(_feedbackEmail);
		y += 36;

		_feedbackIncludeInfo.Text = "Include app version and Windows info";
		_feedbackIncludeInfo.AutoSize = true;
		_feedbackIncludeInfo.MaximumSize = new Size(620, 0);
		_feedbackIncludeInfo.BackColor = Theme.Paper;
		_feedbackIncludeInfo.ForeColor = Theme.Ink;
		_feedbackIncludeInfo.UseMnemonic = false;
		// Diagnostics are included by default. This box is not styled through StyleCheck, so
		// toggling it never marks the settings dirty.
		_feedbackIncludeInfo.Checked = true;
		_feedbackIncludeInfo.Location = new Point(4, y);
		page.Controls.Add(_feedbackIncludeInfo);
		y += 40;

		_feedbackSend.Location = new Point(4, y);
		// The async lambda awaits the send. SendFeedbackAsync guards against a second click while
		// a send is in flight.
		_feedbackSend.Click += async (_, _) => await SendFeedbackAsync();
		page.Controls.Add(_feedbackSend);

		_feedbackCopy.Location = new Point(_feedbackSend.PreferredSize.Width + 16, y);
		// The copy and email buttons stay hidden until a send fails in a way where falling back
		// helps.
		_feedbackCopy.Visible = false;
		_feedbackCopy.Click += (_, _) => CopyFeedback();
		page.Controls.Add(_feedbackCopy);

		// The email button is placed after both other buttons: send width + copy width + 24 px,
		// covering the 4 px start and two gaps.
		_feedbackMailto.Location = new Point(
			_feedbackSend.PreferredSize.Width + _feedbackCopy.PreferredSize.Width + 24,
			y);
		_feedbackMailto.Visible = false;
		_feedbackMailto.Click += (_, _) => OpenFeedbackMailto();
		page.Controls.Add(_feedbackMailto);
		y += 46;

		_feedbackStatus.AutoSize = true;
		_feedbackStatus.MaximumSize = new Size(620, 0);
		_feedbackStatus.Font = Theme.Small;
		_feedbackStatus.ForeColor = Theme.Muted;
		_feedbackStatus.BackColor = Theme.Paper;
		_feedbackStatus.Location = new Point(4, y);
		_feedbackStatus.UseMnemonic = false;
		page.Controls.Add(_feedbackStatus);

		return page;
	}

	/// <summary>
	/// Switches the window to the Feedback page through the fixed index.
	/// </summary>
	public void OpenFeedback()
	{
		ShowPage(FeedbackPageIndex);
	}

	private void ShowPage(int index)
	{
		// `_pages` and `_nav` are filled together in the constructor and have the same length,
		// seven each. An index outside 0..6 hides every page and leaves no button highlighted.
		for (int i = 0; i < _pages.Count; i++)
		{
			_pages[i].Visible = i == index;
			bool selected = i == index;
			_nav[i].BackColor = selected ? Theme.Accent : Theme.Card;
			_nav[i].ForeColor = selected ? Color.White : Theme.Ink;
		}
	}

	private static Panel Page()
	{
		return new Panel { BackColor = Theme.Paper };
	}

	private static Label SectionTitle(string text, int y)
	{
		return new Label
		{
			Text = text,
			Font = Theme.Section,
			ForeColor = Theme.Ink,
			BackColor = Theme.Paper,
			AutoSize = true,
			Location = new Point(4, y),
			UseMnemonic = false
		};
	}

	private static Label Wrap(string text, Font font, Color fore, Color back, int width, Point location)
	{
		// A MaximumSize height of 0 leaves height unlimited, so the auto-sized label wraps at the
		// given width and grows downward. The 8 px right padding keeps text off the wrap edge.
		return new Label
		{
			Text = text,
			Font = font,
			ForeColor = fore,
			BackColor = back,
			AutoSize = true,
			MaximumSize = new Size(width, 0),
			Padding = new Padding(0, 0, 8, 0),
			Location = location,
			UseMnemonic = false
		};
	}

	private static int Line(Control parent, Label label, int y)
	{
		// Only the top is changed; the label keeps its own left. The returned top is the wrapped
		// height plus 10: a label 34 px tall placed at y = 4 returns 48.
		label.Location = new Point(label.Left, y);
		parent.Controls.Add(label);
		return y + Math.Max(label.GetPreferredSize(new Size(label.MaximumSize.Width, 0)).Height, label.Height) + 10;
	}

	private void StyleCheck(CheckBox box, string text)
	{
		box.Text = text;
		box.AutoSize = true;
		box.MaximumSize = new Size(620, 0);
		box.BackColor = Theme.Paper;
		box.ForeColor = Theme.Ink;
		box.UseMnemonic = false;
		// Every box styled here marks the settings dirty when its state changes.
		box.CheckedChanged += (_, _) => MarkDirty();
	}

	private void StyleRadio(RadioButton box, string text)
	{
		box.Text = text;
		box.AutoSize = true;
		box.BackColor = Theme.Paper;
		box.ForeColor = Theme.Ink;
		box.UseMnemonic = false;
		box.CheckedChanged += (_, _) => MarkDirty();
	}

	private void CenterHeaderInfo(int maxWidth)
	{
		_headerInfo.MaximumSize = new Size(maxWidth, 0);
		Size size = _headerInfo.GetPreferredSize(new Size(maxWidth, 0));
		// The label is centred vertically in the 100 px header: a wrapped height of 45 gives a top
		// of (100 - 45) / 2 = 27. It never goes above 4 px.
		_headerInfo.Top = Math.Max(4, (HeaderHeight - size.Height) / 2);
	}

	private void PlaceHeaderStatus()
	{
		Control? header = _headerStatus.Parent;
		// Before the first layout the label has no parent or zero width. Placing it then would use
		// wrong sizes, so the method waits for Resize or Shown.
		if (header is null || _headerStatus.Width <= 0)
		{
			return;
		}

		int statusHeight = _headerStatus.Height;
		int buyHeight = _headerBuy.Visible ? _headerBuy.Height : 0;
		// The status and the buy button form a stack with a 6 px gap, centred vertically. With
		// heights 15 and 25 in a 100 px header, the stack is 46 tall and starts at top 27. With
		// the buy button hidden, the stack is just the status.
		int stackHeight = statusHeight + (_headerBuy.Visible ? 6 + buyHeight : 0);
		int top = Math.Max(6, (header.ClientSize.Height - stackHeight) / 2);

		_headerStatus.Top = top;
		// Both items are right-aligned 18 px from the edge but never start left of 280 px.
		_headerStatus.Left = Math.Max(280, header.ClientSize.Width - _headerStatus.Width - 18);

		_headerBuy.Top = top + statusHeight + 6;
		_headerBuy.Left = Math.Max(280, header.ClientSize.Width - _headerBuy.Width - 18);

		// The info text may reach to 20 px before the leftmost of the status and a visible buy
		// button. A hidden button is left out through int.MaxValue.
		int infoMax =
			Math.Min(_headerStatus.Left, _headerBuy.Visible ? _headerBuy.Left : int.MaxValue)
			- 20;
		// The info width is the space left after the text's own left edge, clamped to 160..380 px,
		// and the text is then re-centred at that width.
		CenterHeaderInfo(Math.Max(160, Math.Min(380, infoMax - _headerInfo.Left)));
	}

	private void LoadFromSettings()
	{
		// `_loading` is set again here, so every control assignment below runs its handlers
		// without marking the form dirty.
		_loading = true;
		AppSettings settings = _host.Settings;

		_watchDownloads.Checked = settings.WatchDownloads;
		_folders.Items.Clear();
		foreach (string folder in settings.ExtraFolders)
		{
			_folders.Items.Add(folder);
		}

		// Any stored format other than PNG selects the JPG radio.
		_jpeg.Checked = settings.PreferredFormat != OutputFormat.Png;
		_png.Checked = settings.PreferredFormat == OutputFormat.Png;
		// TrackBar throws if Value is outside Minimum..Maximum, so the stored quality is clamped
		// into 1..100 first.
		_quality.Value = Math.Clamp(settings.JpegQuality, 1, 100);
		_qualityValue.Text = _quality.Value.ToString();
		_quality.Enabled = _qualityValue.Enabled = settings.PreferredFormat != OutputFormat.Png;
		_animation.Checked = settings.PreserveAnimation;
		_pngGif.Checked = settings.ConvertPngAndGif;
		_deleteOriginal.Checked = settings.DeleteOriginal;
		_previewRaw.Checked = settings.PreviewRawBeforeConverting;

		// FindIndex returns -1 when no choice matches the stored edge length. Math.Max then falls
		// back to the first choice.
		int resizeIndex = Math.Max(0, Array.FindIndex(ResizeOptions.Choices, c => c.MaxLongEdge == settings.MaxLongEdge));
		_resize.SelectedIndex = resizeIndex;
		_addSizeToName.Checked = settings.AddSizeToFileName;
		_removeGps.Checked = settings.RemoveGps;

		// The mode and folder name are stored before SelectedIndex is set. The
		// SelectedIndexChanged handler fires while `_loading` is true and so keeps the stored
		// name.
		_subfolderMode = settings.SubfolderMode;
		_oneFolderName = settings.OneFolderName;

		_subfolder.SelectedIndex = SubfolderOptions.IndexOf(settings.SubfolderMode);

		_destinationPath = settings.DestinationFolder;
		ShowDestination();
		// This sets the enabled state of the size-in-name box and the example path from the loaded
		// resize choice.
		UpdateResizeDependent();

		_clipOff.Checked = settings.ClipboardMode == ClipboardMode.Off;
		_clipAsk.Checked = settings.ClipboardMode == ClipboardMode.Ask;
		_clipAuto.Checked = settings.ClipboardMode == ClipboardMode.Automatic;

		_fixJfif.Checked = settings.FixJfifExtension;
		_startup.Checked = settings.StartWithWindows;
		_notify.Checked = settings.ShowNotifications;
		_autoUpdates.Checked = settings.AutoCheckUpdates;
		ShowLastChecked();

		_downloadsPath.Text = _host.DownloadsDescription();
		// A missing Downloads folder turns the description text to the danger colour.
		if (!_host.DownloadsAvailable())
		{
			_downloadsPath.ForeColor = Theme.Danger;
		}

		RefreshLicenseLabels();
		// `_dirty` is cleared after `_loading` so that nothing set during loading counts as an
		// edit.
		_loading = false;
		_dirty = false;
	}

	private void RefreshLicenseLabels()
	{
		Entitlement license = _host.Entitlement;
		_headerStatus.Text = license.SettingsHeader;
		// Showing or hiding the buy button changes the header stack height, so the header is
		// re-placed after it.
		_headerBuy.Visible = license.OfferPurchase;
		PlaceHeaderStatus();
		_licenseHeadline.Text = license.Headline;
		_licenseDetail.Text = license.Detail;
		// The headline turns to the danger colour only for a Locked entitlement.
		_licenseHeadline.ForeColor = license.Kind == EntitlementKind.Locked ? Theme.Danger : Theme.Ink;
	}

	private void OnHostChanged()
	{
		// License changes can come from other threads. The refresh is marshalled, and it is
		// skipped once the form is disposed.
		if (!IsDisposed)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(RefreshLicenseLabels));
				return;
			}

			RefreshLicenseLabels();
		}
	}

	private void MarkDirty()
	{
		// Edits made while loading are ignored, so only user changes count.
		if (!_loading)
		{
			_dirty = true;
		}
	}

	private void SaveFromUi()
	{
		// A fresh settings object is built from the controls each time. Values the form has no
		// control for are copied from the host's current settings below.
		AppSettings settings = new()
		{
			WatchDownloads = _watchDownloads.Checked,
			ExtraFolders = _folders.Items.Cast<string>().ToList(),
			PreferredFormat = _png.Checked ? OutputFormat.Png : OutputFormat.Jpeg,
			JpegQuality = _quality.Value,
			PreserveAnimation = _animation.Checked,
			ConvertPngAndGif = _pngGif.Checked,
			DeleteOriginal = _deleteOriginal.Checked,
			PreviewRawBeforeConverting = _previewRaw.Checked,
			DestinationFolder = _destinationPath,
			SubfolderMode = SubfolderOptions.ModeAt(_subfolder.SelectedIndex),
			OneFolderName = _oneFolderName,
			AddSizeToFileName = _addSizeToName.Checked,
			ClipboardMode = _clipAuto.Checked
				? ClipboardMode.Automatic
				: _clipAsk.Checked ? ClipboardMode.Ask : ClipboardMode.Off,
			FixJfifExtension = _fixJfif.Checked,
			StartWithWindows = _startup.Checked,
			ShowNotifications = _notify.Checked,
			WatchingEnabled = _host.Settings.WatchingEnabled,
			MaxLongEdge = ResizeOptions.Choices[Math.Max(0, _resize.SelectedIndex)].MaxLongEdge,
			RemoveGps = _removeGps.Checked,
			DownloadsConsentAsked = true,
			LastUpdateCheckUtc = _host.Settings.LastUpdateCheckUtc,
			AutoCheckUpdates = _autoUpdates.Checked
		};

		// `_saving` brackets the host call so that a close arriving during it skips the save
		// prompt.
		_saving = true;
		_host.SaveSettings(settings);
		_dirty = false;
		_saving = false;
		_batchStatus.Text = "Saved.";
		_batchStatus.ForeColor = Theme.Accent;
	}

	private void ShowDestination()
	{
		// A blank path is shown as saving next to the original file. Both outcomes refresh the
		// example path.
		_destination.Text = string.IsNullOrWhiteSpace(_destinationPath)
			? "Next to the original file"
			: _destinationPath;
		UpdateOutputExample();
	}

	private void OnSubfolderChanged()
	{
		SubfolderMode choice = SubfolderOptions.ModeAt(_subfolder.SelectedIndex);
		// During loading the stored name is kept as is. Otherwise the folder name is recomputed
		// from the previous mode, the current name and the new choice before the new mode is
		// recorded.
		if (!_loading)
		{
			_oneFolderName = SubfolderOptions.OneFolderNameForChoice(_subfolderMode, _oneFolderName, choice);
			MarkDirty();
		}

		_subfolderMode = choice;
		UpdateOutputExample();
	}

	private void UpdateResizeDependent()
	{
		// A MaxLongEdge of 0 means no resizing, so the size-in-name box is disabled then.
		bool resizing = CurrentMaxLongEdge() > 0;
		_addSizeToName.Enabled = resizing;
		UpdateOutputExample();
	}

	private int CurrentMaxLongEdge()
	{
		return ResizeOptions.Choices[Math.Max(0, _resize.SelectedIndex)].MaxLongEdge;
	}

	private void UpdateOutputExample()
	{
		int cap = CurrentMaxLongEdge();
		// The size suffix appears only when the box is checked, enabled and a resize cap is set.
		// The example always shows a JPG named "photo".
		bool suffix = _addSizeToName.Checked && cap > 0 && _addSizeToName.Enabled;
		_outputExample.Text = OutputFolders.ExamplePath(
			_destinationPath,
			SubfolderOptions.ModeAt(_subfolder.SelectedIndex),
			OutputFormat.Jpeg,
			_oneFolderName,
			cap,
			suffix,
			"photo");
	}

	private FeedbackDiagnostics? CurrentFeedbackDiagnostics()
	{
		// Returns null when the user has unticked the diagnostics box, so no app or system details
		// are sent.
		if (!_feedbackIncludeInfo.Checked)
		{
			return null;
		}

		// The version comes from the informational version attribute first, then the assembly
		// version, then a fixed string.
		string version = typeof(SettingsForm).Assembly
			.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
			?? typeof(SettingsForm).Assembly.GetName().Version?.ToString()
			?? "1.1.10";

		return FeedbackClient.CreateDiagnostics(
			version,
			RuntimeInformation.OSDescription,
			RuntimeInformation.FrameworkDescription,
			_host.Entitlement.Kind);
	}

	private async Task SendFeedbackAsync()
	{
		// This guards against re-entry: a second click while a send is awaited returns at once.
		if (_feedbackSending)
		{
			return;
		}

		_feedbackSending = true;
		_feedbackSend.Enabled = false;
		_feedbackStatus.ForeColor = Theme.Muted;
		_feedbackStatus.Text = "Sending…";
		// Hiding the fallback also clears the previous payload and mail link, so a new failure
		// cannot reuse stale ones.
		HideFeedbackFallback();

		try
		{
			FeedbackSendResult outcome = await _feedback.SendAsync(
				_feedbackMessage.Text,
				_feedbackEmail.Text,
				CurrentFeedbackDiagnostics());

			_feedbackStatus.Text = outcome.Message;
			_feedbackStatus.ForeColor = outcome.Success ? Theme.Accent : Theme.Danger;

			// Copy and email fallbacks are offered only for failures that are neither invalid
			// input nor rate limiting. Success clears the message box but keeps the email address.
			if (!outcome.Success && !outcome.Invalid && !outcome.RateLimited)
			{
				_feedbackPayload = outcome.PayloadText;
				_feedbackMailtoUri = outcome.MailtoUri;
				ShowFeedbackFallback();
			}
			else if (outcome.Success)
			{
				_feedbackMessage.Clear();
			}
		}
		finally
		{
			_feedbackSending = false;
			_feedbackSend.Enabled = true;
		}
	}

	private void ShowFeedbackFallback()
	{
		_feedbackCopy.Visible = true;
		_feedbackMailto.Visible = true;
	}

	private void HideFeedbackFallback()
	{
		_feedbackCopy.Visible = false;
		_feedbackMailto.Visible = false;
		_feedbackPayload = null;
		_feedbackMailtoUri = null;
	}

	private void CopyFeedback()
	{
		if (string.IsNullOrWhiteSpace(_feedbackPayload))
		{
			return;
		}

		// Clipboard access can throw, for example when another program holds the clipboard. The
		// error text is shown in the status label.
		try
		{
			Clipboard.SetText(_feedbackPayload);
			_feedbackStatus.ForeColor = Theme.Accent;
			_feedbackStatus.Text = "Message copied.";
		}
		catch (Exception ex)
		{
			_feedbackStatus.ForeColor = Theme.Danger;
			_feedbackStatus.Text = "Couldn't copy the message. " + ex.Message;
		}
	}

	private void OpenFeedbackMailto()
	{
		if (string.IsNullOrWhiteSpace(_feedbackMailtoUri))
		{
			return;
		}

		try
		{
			// The mailto link is opened through the shell, which starts the default email app. A
			// failure is reported in the status label.
			Process.Start(new ProcessStartInfo(_feedbackMailtoUri!) { UseShellExecute = true });
		}
		catch (Exception ex)
		{
			_feedbackStatus.ForeColor = Theme.Danger;
			_feedbackStatus.Text = "Couldn't open your email app. " + ex.Message;
		}
	}

	private void ChooseDestination()
	{
		using FolderBrowserDialog dialog = new()
		{
			Description = "Choose where converted files go",
			SelectedPath = _destinationPath
		};
		// The dialog opens at the current destination. Cancelling or a blank selection leaves the
		// path and dirty state unchanged.
		if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
		{
			_destinationPath = dialog.SelectedPath;
			ShowDestination();
			MarkDirty();
		}
	}

	private static void OnDragEnter(object? sender, DragEventArgs args)
	{
		// Only drags that carry a file list are accepted, and they are shown as a copy.
		args.Effect = args.Data?.GetDataPresent(DataFormats.FileDrop) == true
			? DragDropEffects.Copy
			: DragDropEffects.None;
	}

	private void OnDrop(DragEventArgs args)
	{
		if (args.Data?.GetData(DataFormats.FileDrop) is not string[] dropped)
		{
			return;
		}

		// The PNG/GIF filter follows the box as the form shows it, like the batch after the save
		// below.
		IReadOnlyList<string> files = DroppedFiles.Collect(dropped, _pngGif.Checked);
		// When Collect keeps nothing, the user gets an error and neither a save nor a batch
		// happens.
		if (files.Count == 0)
		{
			_batchStatus.ForeColor = Theme.Danger;
			_batchStatus.Text = "None of those files can be converted.";
			return;
		}

		// Pending edits are saved before the confirmation, so the batch runs with the settings the
		// form shows. A save made here stays saved even if the user then cancels.
		if (_dirty)
		{
			SaveFromUi();
		}

		if (MessageBox.Show(this,
			"Convert " + files.Count + " file(s)?",
			Text,
			MessageBoxButtons.OKCancel,
			MessageBoxIcon.Question) == DialogResult.OK)
		{
			_batchStatus.ForeColor = Theme.Muted;
			// TryBeginBatch returns false while another batch is running, and the dropped files
			// are then not queued.
			if (!_host.TryBeginBatch(files, (path, token) => _host.ConvertFile(path, cancellationToken: token)))
			{
				_batchStatus.Text = "Already converting.";
				return;
			}
			_batchStatus.Text = "Converting in the background.";
		}
	}

	private void AddFolder()
	{
		using FolderBrowserDialog dialog = new()
		{
			Description = "Choose a folder to watch",
		};
		if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
		{
			// Trailing separators are trimmed so GetFileName returns the last folder name: a path
			// ending in "\Pics\" yields "Pics".
			string name = Path.GetFileName(dialog.SelectedPath.TrimEnd(
				Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
			if (OutputFolders.IsManagedName(name))
			{
				// Watching this folder would convert its own output.
				MessageBox.Show(this,
					"That folder is where AllToJPG writes converted files. Pick the folder the originals arrive in.",
					Text,
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
				return;
			}

			_folders.Items.Add(dialog.SelectedPath);
			MarkDirty();
		}
	}

	private void ConvertWatchedFiles()
	{
		if (_dirty)
		{
			SaveFromUi();
		}

		// This reads the host setting after the save above, so it matches the form's PNG and GIF
		// box when that had been edited.
		bool convertPngAndGif = _host.Settings.ConvertPngAndGif;
		if (MessageBox.Show(this,
			UiText.ConvertExistingQuestion(convertPngAndGif),
			Text,
			MessageBoxButtons.OKCancel,
			MessageBoxIcon.Question) == DialogResult.OK)
		{
			_batchStatus.ForeColor = Theme.Muted;
			List<string> collected = _host.CollectWatchedFiles();
			// An empty collection reports that there is nothing to convert and does not start a
			// batch.
			if (collected.Count == 0)
			{
				_batchStatus.Text = UiText.NothingToConvert(convertPngAndGif);
				return;
			}

			if (!_host.TryBeginBatch(collected, (path, token) => _host.ConvertFile(path, cancellationToken: token)))
			{
				_batchStatus.Text = "Already converting.";
				return;
			}

			_batchStatus.Text = "Converting in the background.";
		}
	}

	private void OnBatchFinished(string summary)
	{
		if (IsDisposed)
		{
			return;
		}

		// Without a handle nothing can be marshalled, so the summary goes straight into the status
		// label.
		if (IsHandleCreated)
		{
			BeginInvoke(new Action(() =>
			{
				// The summary is shown only when no new batch has started before the queued call
				// ran. It replaces the "Converting in the background." text.
				if (!IsDisposed && !_host.IsConverting)
				{
					ShowSummary(summary);
					_batchStatus.Text = "";
				}
			}));
		}
		else
		{
			_batchStatus.Text = summary;
		}
	}

	private static void OpenBundled(params string[] names)
	{
		foreach (string name in names)
		{
			// Names are tried in order. The first file that exists is opened and ends the search,
			// even if opening it fails.
			string path = Path.Combine(AppContext.BaseDirectory, name);
			if (File.Exists(path))
			{
				try
				{
					Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
				}
				catch (Exception ex)
				{
					MessageBox.Show("Couldn't open " + name + ". " + ex.Message, "AllToJPG");
				}

				return;
			}
		}

		// Reached only when none of the given names exists in the application folder.
		MessageBox.Show("That file was not found next to AllToJPG.exe.", "AllToJPG");
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		// The prompt appears only when the user closes the window with unsaved edits and no save
		// is in progress. Yes saves, No closes without saving and Cancel keeps the form open.
		if (_dirty && !_saving && e.CloseReason == CloseReason.UserClosing)
		{
			DialogResult answer = MessageBox.Show(
				this,
				"Save changes to AllToJPG?",
				Text,
				MessageBoxButtons.YesNoCancel,
				MessageBoxIcon.Question);
			if (answer == DialogResult.Cancel)
			{
				e.Cancel = true;
				return;
			}

			if (answer == DialogResult.Yes)
			{
				SaveFromUi();
			}
		}

		// The base call still runs after Yes or No, and raises FormClosing for any other
		// listeners.
		base.OnFormClosing(e);
	}
}
