/*
 * Watches the clipboard on a UI timer and turns copied pictures into JPEG files. Poll and
 * ConvertNow both read the clipboard through TryRead, which builds a Candidate from a file drop,
 * an encoded inline image, or PNG/bitmap data. Commit passes it to the host for conversion.
 * PutOnClipboard then places the results back on the clipboard with a stamp format, so a later
 * read recognises them and leaves them alone. The _lastSequence and _busy fields are shared by the
 * timer and the manual command: the sequence number decides whether anything is new, and _busy
 * stops a second read while one is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DaldaVik.Conversion;
using DaldaVik.Settings;

namespace DaldaVik.App;

// Background mode: every polling tick reads the real Win32 clipboard sequence
// number before touching image data.
internal sealed class ClipboardMonitor : IDisposable
{
    /// <summary>
    /// A private clipboard format added beside every converted result. TryRead only checks whether
    /// it is present, not its value.
    /// </summary>
    private const string StampFormat = "AllToJPG.Stamp";

    // The in-memory formats browsers write when an image is the thing copied
    // rather than a link to one.
    private static readonly (string Format, string Extension)[] InlineFormats =
    {
        ("image/webp", ".webp"), ("image/avif", ".avif"),
        ("image/heic", ".heic"), ("image/heif", ".heif"),
        ("WebP", ".webp")
    };

    // Formats the clipboard can carry as PNG. This route is preferred over the
    // Bitmap path because it keeps the original bytes instead of round-tripping
    // through a bitmap.
    private static readonly string[] PngFormats = { "PNG", "image/png" };
    /// <summary>
    /// Captures the src attribute of the first img tag in the clipboard HTML, quoted with either
    /// single or double quotes.
    /// </summary>
    private static readonly Regex ImgSrc = new("<img[^>]+src\\s*=\\s*[\"']([^\"']+)[\"']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches the SourceURL header line that HTML clipboard data carries. This is used when no img
    /// tag is present.
    /// </summary>
    private static readonly Regex SourceUrl = new("^SourceURL:(.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    private readonly AppHost _host;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// The last clipboard sequence number already handled. Zero means the next tick should read
    /// again.
    /// </summary>
    private uint _lastSequence;
    /// <summary>
    /// The candidate found by the most recent read. It is cleared when a read finds nothing, after
    /// a commit, or when the mode is switched off.
    /// </summary>
    private Candidate? _pending;
    private Bitmap? _heldBitmap;   // keeps the clipboard's bitmap alive
    /// <summary>
    /// Set during a read or conversion. The confirmation box in Ask runs a modal message loop in
    /// which timer ticks keep firing, and this flag makes those ticks return at once.
    /// </summary>
    private bool _busy;

    public string? LastOutputPath { get; private set; }

    public ClipboardMonitor(AppHost host)
    {
        _host = host;
        // Ticks arrive on the UI thread every 800 ms, which clipboard and message-box calls need.
        _timer = new System.Windows.Forms.Timer { Interval = 800 };
        _timer.Tick += (_, _) => Poll();
        // Starts from the current sequence number, so whatever is already on the clipboard at
        // startup is not offered.
        try { _lastSequence = NativeMethods.GetClipboardSequenceNumber(); } catch (Exception) { }
        ApplyMode();
    }

    public bool HasPending => _pending != null;

    public void ApplyMode()
    {
        // Any mode other than Off runs the timer. Calling this again after a settings change
        // starts or stops polling.
        _timer.Enabled = _host.Settings.ClipboardMode != Settings.ClipboardMode.Off;
        if (!_timer.Enabled) _pending = null;
    }

    public void Dispose()
    {
        _timer.Dispose();
        _heldBitmap?.Dispose();
    }

    private void Poll()
    {
        // The sequence number changes on every clipboard write, so comparing it is a cheap way to
        // skip ticks where nothing changed.
        if (_busy || _host.Settings.ClipboardMode == Settings.ClipboardMode.Off) return;
        uint sequence;
        try { sequence = NativeMethods.GetClipboardSequenceNumber(); }
        catch (Exception) { return; }
        if (sequence == _lastSequence) return;
        _busy = true;
        try
        {
            // Stored before reading, so a failed or declined read is not retried for the same
            // content. Only the ExternalException path below resets it.
            _lastSequence = sequence;
            if (!TryRead(manual: false, out Candidate? candidate, out _))
            {
                _pending = null;
                return;
            }
            _pending = candidate;
            // Automatic mode converts without asking. Any other active mode converts only after
            // the user answers Yes in Ask.
            if (_host.Settings.ClipboardMode == Settings.ClipboardMode.Automatic)
            {
                LastOutputPath = null;
                string result = Commit(candidate);
                if (_host.Settings.ShowNotifications) NotifyResult(result);
            }
            else if (Ask(candidate.Description))
            {
                LastOutputPath = null;
                string result = Commit(candidate);
                if (_host.Settings.ShowNotifications) NotifyResult(result);
            }
        }
        catch (ExternalException)
        {
            // Zero forces another attempt on the next tick.
            _lastSequence = 0;   // retry; the clipboard is briefly locked by another app
        }
        catch (Exception exception) { AppLog.Write(_host.Root, "Clipboard: " + exception.Message); }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// The tray's "Convert clipboard image": takes any picture on the clipboard, linked or not, and
    /// returns the message to show. Keeps the sequence bookkeeping Poll keeps, so the next tick does
    /// not offer the same content again.
    /// </summary>
    public string ConvertNow()
    {
        // Refuses to run while a poll or another conversion holds the clipboard, instead of
        // waiting.
        if (_busy) return "AllToJPG is already converting the clipboard.";
        _busy = true;
        LastOutputPath = null;
        try
        {
            // Takes the current sequence number first, so the next poll tick treats this same
            // content as already handled.
            try { _lastSequence = NativeMethods.GetClipboardSequenceNumber(); } catch (Exception) { }
            // A manual read passes manual: true, which skips the WorthAsking filter, so images
            // without a source link, or from a JPEG link, are still converted.
            if (!TryRead(manual: true, out Candidate? candidate, out bool alreadyConverted))
            {
                _pending = null;
                return alreadyConverted
                    ? "The clipboard already holds the picture AllToJPG converted."
                    : "There is no picture on the clipboard to convert.";
            }
            return Commit(candidate!);
        }
        catch (ExternalException)
        {
            _lastSequence = 0;
            return "Another app is using the clipboard. Try again in a moment.";
        }
        catch (Exception exception)
        {
            AppLog.Write(_host.Root, "Clipboard: " + exception.Message);
            return "Couldn't read the clipboard. " + exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>A notification that names the saved file opens its folder when clicked.</summary>
    public void NotifyResult(string message)
    {
        // With a saved file, the hint is appended and the path is passed along so the notification
        // can open that folder.
        if (LastOutputPath != null) _host.Notify(message + AppHost.OpenFolderHint, LastOutputPath);
        else _host.Notify(message, null);
    }

    // Our own SetFileDropList/SetData calls advance the sequence number; whatever
    // the clipboard already held after a conversion is not new content worth
    // another prompt.
    private void RememberSequence()
    {
        // A zero sequence is kept as zero, so a pending retry after a locked clipboard still
        // happens on the next tick.
        try { if (_lastSequence != 0) _lastSequence = NativeMethods.GetClipboardSequenceNumber(); }
        catch (Exception) { }
    }

    private static bool Ask(string description)
    {
        // An invisible, off-screen, topmost 1×1 owner form makes the message box appear in front
        // even though the app only lives in the tray.
        using var owner = new Form { TopMost = true, ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual, Location = new Point(-32000, -32000), Size = new Size(1, 1), Opacity = 0 };
        owner.Show();
        owner.Activate();
        var answer = MessageBox.Show(owner, description + "\n\nConvert copied image to JPG?", "AllToJPG",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        return answer == DialogResult.Yes;
    }

    private string Commit(Candidate candidate)
    {
        var outputs = new List<string>();
        string? failure = null;
        if (candidate.Files != null)
        {
            // Each listed file is converted on its own. Only the first error is kept for the
            // failure message.
            foreach (string path in candidate.Files.Where(SupportedFormats.IsClipboardCandidate))
            {
                var result = _host.ConvertClipboardFile(path);
                if (result.Success && !string.IsNullOrEmpty(result.OutputPath)) outputs.Add(result.OutputPath);
                else failure ??= result.Error;
            }
        }
        else if (candidate.Bytes != null)
        {
            // Inline bytes are written into a fresh folder named by a GUID, so the converter gets
            // a real file path. The whole folder is deleted afterwards whether or not conversion
            // succeeded.
            string workFolder = Path.Combine(Path.GetTempPath(), "AllToJPG-Clipboard", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workFolder);
            try
            {
                // The extension comes from the candidate (".png", ".webp" and so on), so the
                // converter sees the format the bytes are in.
                string path = Path.Combine(workFolder, "clip" + candidate.Extension);
                File.WriteAllBytes(path, candidate.Bytes);
                var result = _host.ConvertClipboardImage(path, candidate.BaseName);
                if (result.Success && !string.IsNullOrEmpty(result.OutputPath)) outputs.Add(result.OutputPath);
                else failure = result.Error;
            }
            finally
            {
                try { Directory.Delete(workFolder, true); } catch (Exception) { }
            }
        }

        if (outputs.Count == 0)
        {
            _pending = null;
            string message = "Couldn't convert the copied image. " + failure;
            AppLog.Write(_host.Root, "Clipboard: " + message);
            // Trim removes the trailing space left when no error text was reported.
            return message.Trim();
        }

        // Must run before LastOutputPath is set. If the clipboard write throws, the exception
        // leaves Commit and no path is recorded.
        PutOnClipboard(outputs);
        LastOutputPath = outputs[^1];
        _pending = null;
        AppLog.Write(_host.Root, "Clipboard converted: " + string.Join(", ", outputs.Select(Path.GetFileName)));
        string folder = Path.GetDirectoryName(outputs[0]) ?? "";
        // One output gives, for example, "Saved photo.jpg in …". Three give "Saved 3 JPG files in
        // …", using the folder of the first output.
        return (outputs.Count == 1 ? "Saved " + Path.GetFileName(outputs[0]) : "Saved " + outputs.Count + " JPG files")
            + " in " + folder + ". It is also on the clipboard, ready to paste.";
    }

    private void PutOnClipboard(List<string> outputs)
    {
        // Only the first output is placed as a bitmap. All outputs go in the file drop list.
        byte[] jpg = File.ReadAllBytes(outputs[0]);
        Bitmap bitmap;
        using (var memory = new MemoryStream(jpg))
        using (var loaded = new Bitmap(memory))
        {
            // The decoded JPEG is redrawn into an independent 32-bit bitmap, so the memory stream
            // and the decoded image can be disposed right away.
            bitmap = new Bitmap(loaded.Width, loaded.Height, PixelFormat.Format32bppArgb);
            using Graphics graphics = Graphics.FromImage(bitmap);
            graphics.DrawImage(loaded, 0, 0, loaded.Width, loaded.Height);
        }
        var dataObject = new DataObject();
        var drop = new StringCollection();
        drop.AddRange(outputs.ToArray());
        dataObject.SetFileDropList(drop);
        // The bitmap is set with autoConvert true, so applications can request it in related image
        // formats.
        dataObject.SetData(DataFormats.Bitmap, true, bitmap);
        // The stamp is the SHA-256 hex of the first JPEG. TryRead only tests that the format
        // exists.
        dataObject.SetData(StampFormat, false, Convert.ToHexString(SHA256.HashData(jpg)));
        try
        {
            // copy: true keeps the data after this app exits. A locked clipboard is retried 5
            // times, 100 ms apart, before an exception is thrown.
            Clipboard.SetDataObject(dataObject, copy: true, retryTimes: 5, retryDelay: 100);
        }
        catch (Exception)
        {
            bitmap.Dispose();
            throw;
        }
        // Only our own write is skipped; content copied while a prompt or conversion ran is still
        // new on the next tick.
        RememberSequence();
        // The previous bitmap is released only after the new one is on the clipboard, and the new
        // one is kept in the field until the next conversion or Dispose.
        _heldBitmap?.Dispose();
        _heldBitmap = bitmap;
    }

    private bool TryRead(bool manual, out Candidate? candidate, out bool alreadyConverted)
    {
        candidate = null;
        alreadyConverted = false;
        IDataObject? dataObject = Clipboard.GetDataObject();
        if (dataObject == null) return false;
        // Our own output is recognised first. This is reported through alreadyConverted, so
        // ConvertNow can give a specific message.
        if (dataObject.GetDataPresent(StampFormat)) { alreadyConverted = true; return false; }

        // A file copy arrives as a file drop; only supported image extensions are usable.
        if (dataObject.GetDataPresent(DataFormats.FileDrop)
            && dataObject.GetData(DataFormats.FileDrop) is string[] paths)
        {
            // A file is usable only if it still exists, has a clipboard-supported extension, and
            // is between 1 byte and 40 MiB (41,943,040 bytes).
            var files = paths.Where(path => SupportedFormats.IsClipboardCandidate(path) && File.Exists(path)
                && new FileInfo(path).Length is > 0 and <= 40 * 1024 * 1024).ToArray();
            if (files.Length > 0)
            {
                candidate = new Candidate
                {
                    Files = files,
                    Description = files.Length == 1
                        ? Path.GetFileName(files[0]) + " was copied."
                        : files.Length + " images were copied."
                };
                return true;
            }
            // A file drop with no usable image ends the read here, even if other formats are
            // present too.
            return false;
        }

        // Browsers send an image, not a file, for "Copy image"; sometimes they also
        // send a link to it, which names a filename better than the content does.
        string? sourceUrl = ReadImageSource(dataObject);
        // Without a usable link this is a timestamped "copied-image-…" name, worked out once for
        // whichever branch below uses it.
        string baseName = BaseNameFrom(sourceUrl);

        // WebP, AVIF and HEIC can arrive as their own encoded type.
        foreach (var (format, extension) in InlineFormats)
        {
            if (!dataObject.GetDataPresent(format)) continue;
            byte[]? bytes = ReadData(dataObject.GetData(format));
            // The first inline format with non-empty data wins, in the order of InlineFormats.
            if (bytes is { Length: > 0 })
            {
                candidate = new Candidate { Bytes = bytes, Extension = extension, BaseName = baseName,
                    Description = "A " + extension.TrimStart('.').ToUpperInvariant() + " image was copied." };
                return true;
            }
        }

        // Outside a manual read, an image with no link to its source, or with a
        // link to a JPEG, is left alone.
        bool hasPng = PngFormats.Any(dataObject.GetDataPresent);
        bool hasBitmap = dataObject.GetDataPresent(DataFormats.Dib) || dataObject.GetDataPresent(DataFormats.Bitmap)
            || dataObject.GetDataPresent("DeviceIndependentBitmap");
        if (!hasPng && !hasBitmap) return false;
        // Automatic and prompted reads stop here unless WorthAsking approves the source link. This
        // check happens before any image data is read.
        if (!manual && !WorthAsking(sourceUrl)) return false;

        byte[]? pngBytes = null;
        // Encoded PNG data is tried first. The bitmap route below is used only when no PNG bytes
        // were obtained.
        foreach (string format in PngFormats)
        {
            if (!dataObject.GetDataPresent(format)) continue;
            pngBytes = ReadData(dataObject.GetData(format));
            if (pngBytes is { Length: > 0 }) break;
        }
        if ((pngBytes == null || pngBytes.Length == 0) && hasBitmap)
        {
            using Image? image = Clipboard.GetImage();
            if (image != null)
            {
                using var memory = new MemoryStream();
                image.Save(memory, ImageFormat.Png);
                pngBytes = memory.ToArray();
            }
        }
        if (pngBytes == null || pngBytes.Length == 0) return false;

        string suffix = ExtensionOf(sourceUrl);
        // The kind comes from the link: a source ending in ".webp" gives "A WEBP image was copied
        // from a web page." With no extension it gives "An image…" without a kind, or "A image…"
        // when no link is present.
        string kind = suffix?.Length > 0 ? suffix.TrimStart('.').ToUpperInvariant() + " " : "";
        candidate = new Candidate
        {
            Bytes = pngBytes, Extension = ".png", BaseName = baseName,
            Description = "A " + kind + "image was copied" + (sourceUrl != null ? " from a web page." : ".")
        };
        return true;
    }

    // A JPEG picture's own clipboard bitmap is the same pixels a whole-file
    // copy would give, so offering to re-save it as JPEG only creates a
    // duplicate.
    internal static bool WorthAsking(string? sourceUrl)
    {
        // No link means a screenshot or local copy, which is not offered. An unknown extension
        // ("") is offered.
        if (sourceUrl == null) return false;
        string suffix = ExtensionOf(sourceUrl);
        return suffix != ".jpg" && suffix != ".jpeg";
    }

    private static string? ReadImageSource(IDataObject dataObject)
    {
        try
        {
            if (!dataObject.GetDataPresent(DataFormats.Html)
                || dataObject.GetData(DataFormats.Html) is not string html || html.Length == 0) return null;
            Match image = ImgSrc.Match(html);
            // HtmlDecode turns entities such as &amp; in the attribute back into the real URL
            // characters.
            if (image.Success) return WebUtility.HtmlDecode(image.Groups[1].Value.Trim());
            Match source = SourceUrl.Match(html);       // fragment-only copies name the page only
            return source.Success ? source.Groups[1].Value.Trim() : null;
        }
        catch (Exception) { return null; }
    }

    // The file extension inside the link, or the encoded type for data: URLs.
    // Empty when the link carries neither.
    internal static string ExtensionOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        if (url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            int semicolon = url.IndexOfAny(new[] { ';', ',' });
            // 11 is the length of "data:image/". For example, "data:image/webp;base64,…" has its
            // first ';' at 15, which gives Substring(11, 4) → ".webp".
            return semicolon > 11 ? "." + url.Substring(11, semicolon - 11).ToLowerInvariant() : "";
        }
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            string extension = Path.GetExtension(Uri.UnescapeDataString(uri.AbsolutePath)).ToLowerInvariant();
            if (extension.Length > 0) return extension;
            // When the path has no extension, the query is searched for "=webp", "=avif" and so on
            // in this order. For example, "?fm=png" gives ".png".
            string query = uri.Query.ToLowerInvariant();
            foreach (string type in new[] { "webp", "avif", "heic", "png", "gif", "jpg", "jpeg" })
                if (query.Contains("=" + type)) return "." + type;
        }
        return "";
    }

    internal static string BaseNameFrom(string? url)
    {
        string fallback = "copied-image-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        if (string.IsNullOrWhiteSpace(url) || url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return fallback;
        string name = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(uri.AbsolutePath));
        char[] invalid = Path.GetInvalidFileNameChars();
        // Characters not allowed in file names become '_', then leading and trailing spaces, dots
        // and underscores are trimmed. A path ending "/My%20Cat.webp" gives "My Cat".
        name = new string(name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray()).Trim(' ', '.', '_');
        // Names shorter than 2 characters fall back to the timestamp name. Longer ones are cut to
        // 80 characters.
        return name.Length >= 2 ? (name.Length > 80 ? name[..80] : name) : fallback;
    }

    /// <summary>
    /// A MemoryStream returns its whole buffer through ToArray. Any other stream is copied from its
    /// current position.
    /// </summary>
    private static byte[]? ReadData(object? value) => value switch
    {
        byte[] bytes => bytes,
        MemoryStream stream => stream.ToArray(),
        Stream stream => ReadStream(stream),
        _ => null
    };

    private static byte[] ReadStream(Stream stream)
    {
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Exactly one of Files or Bytes is set by TryRead. Commit checks Files first.
    /// </summary>
    private sealed class Candidate
    {
        public string[]? Files { get; init; }
        public byte[]? Bytes { get; init; }
        public string Extension { get; init; } = ".png";
        public string BaseName { get; init; } = "copied-image";
        public string Description { get; init; } = "An image was copied.";
    }
}
