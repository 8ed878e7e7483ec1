using System.IO;
using ImageMagick;
using DaldaVik.Settings;

namespace DaldaVik.Conversion;

/// <summary>
/// Loads one picture into ImageMagick, applies the focused settings, and writes to a temporary
/// file before moving it into place. The original file is only changed after a full success.
/// </summary>
public sealed class ImageConverter
{
    /// <summary>
    /// 100 MiB: 100 &lt;&lt; 20 is 104,857,600 bytes, and the messages below call it "100 MB".
    /// </summary>
    public const long MaxBytes = 100L << 20;

    // RAW files carry their sensor data alongside the picture, so they get a larger ceiling.
    public const long RawMaxBytes = MaxBytes * 3;

    /// <summary>
    /// Failures come back as results rather than exceptions, except cancellation, which throws.
    /// Retryable marks failures that may pass on a later attempt, such as an I/O error or an empty
    /// file still being written.
    /// </summary>
    public ConversionResult Convert(
        ConversionRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var source = request.SourcePath;
        // A file gone between listing and conversion is flagged Missing, so callers can tell it
        // apart from a real failure.
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            return new ConversionResult { Success = false, Missing = true, Error = "That file is no longer there." };

        if (!SupportedFormats.IsSupported(source, request.IncludePngAndGif))
            return ConversionResult.Fail(
                SupportedFormats.IsOptional(source)
                    ? "PNG and GIF conversion is off. Turn on \"Also convert PNG and GIF\" in Settings > Output."
                    : "AllToJPG converts WebP, AVIF, HEIC, HEIF, JFIF, TIFF, BMP and RAW (CR2, CR3, NEF, ARW, RAF) files.",
                false);

        // PNG and GIF sources are always written as a single JPEG frame, never as an animation or
        // a PNG.
        bool optionalSource = SupportedFormats.IsOptional(source);
        long length;
        try { length = new FileInfo(source).Length; }
        catch (IOException error) { return ConversionResult.Fail("Couldn't open the file. " + error.Message, retryable: true); }

        // An empty file is retryable because it may still be being written; the decoder would only
        // fail on it.
        if (length == 0)
            return ConversionResult.Fail("The file is empty.", retryable: true);

        // A camera file keeps its whole sensor dump next to the picture, so its ceiling follows
        // the format.
        bool raw = SupportedFormats.IsRaw(source);
        // With MaxBytes at 100 MiB, a RAW file may reach 300 MiB; the messages below must change
        // if either constant does.
        long limit = raw ? RawMaxBytes : MaxBytes;
        if (length > limit)
        {
            // The plainest reason for this failure is the whole point of it; "100 MB" alone would
            // tell someone with a 147 MB JPEG nothing they can act on.
            string what = raw ? "RAW file is over 300 MB" : "file is over 100 MB";
            return ConversionResult.Fail("This " + what + ", so AllToJPG left it alone.", false);
        }

        // RAW files never reach the JFIF copy or the frame collection; they have their own decode
        // path.
        if (raw)
            return WriteRaw(source, request, cancellationToken);

        // A fast path, and deliberately a narrow one: the extension can lie. So trust nothing but
        // the extension being .jfif AND the file carrying JPEG's signature, then copy the bytes
        // verbatim. Anything that changes the picture (a size limit, a GPS strip) has to go
        // through the image itself.
        if (request.PreferredFormat == OutputFormat.Jpeg &&
            Path.GetExtension(source).Equals(".jfif", StringComparison.OrdinalIgnoreCase) &&
            JpegSniffer.IsJpeg(source) &&
            request.MaxLongEdge <= 0 &&
            !request.RemoveGps)
        {
            // The output is the original's exact bytes, so its EXIF orientation survives
            // untouched.
            return CopyJpeg(source, request, cancellationToken);
        }

        try
        {
            // A photo is one frame, but GIF and TIFF can carry several. Keeping them all is what
            // preserving an animation means, for the formats that actually hold more than one.
            using var frames = new MagickImageCollection(source);
            // Reading a collection that yields no frames would make frames[0] below throw, so it
            // fails here as not retryable.
            if (frames.Count == 0)
                return ConversionResult.Fail("The image had no frames.", retryable: false);

            // An animation is written only for multi-frame sources that are not optional PNG or
            // GIF; otherwise only the first frame is kept.
            if (frames.Count > 1 && request.PreserveAnimation && !optionalSource)
                return WriteAnimation(frames, source, request, cancellationToken);

            return WriteStill(frames[0], source, request, cancellationToken, forceJpeg: optionalSource);
        }
        catch (MagickException error)
        {
            // Only the first line of ImageMagick's message is shown, capped at 240 characters by
            // FirstLine.
            return ConversionResult.Fail("Couldn't read this image. " + FirstLine(error.Message), false);
        }
        catch (OutOfMemoryException)
        {
            return ConversionResult.Fail("This image needs more memory than AllToJPG could use.", false);
        }
        catch (IOException error)
        {
            return ConversionResult.Fail("Couldn't write the converted file. " + error.Message, retryable: true);
        }
        catch (UnauthorizedAccessException error)
        {
            return ConversionResult.Fail("AllToJPG doesn't have permission to change this file. " + error.Message, false);
        }
    }

    // The preview prefers the JPEG the camera embedded in the file, resampled to a thumbnail.
    // Full RAW decoding is only the fallback when no embedded JPEG can be used.
    public RawPreview RenderRawPreview(string path) =>
        RenderRawPreview(path, CancellationToken.None);

    /// <summary>
    /// Cancellation is checked before each costly decode, and OperationCanceledException is always
    /// rethrown rather than swallowed.
    /// </summary>
    public RawPreview RenderRawPreview(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            using var image = new MagickImage();
            var settings = new MagickReadSettings();
            // Asks the reader for the embedded thumbnail; Ping reads metadata without decoding the
            // full sensor data.
            settings.SetDefine("dng:read-thumbnail", "true");
            image.Ping(path, settings);

            var profile = image.GetProfile("dng:thumbnail")?.ToByteArray();
            // The embedded thumbnail is used if the reader labels it JPEG or its bytes look like
            // one.
            if (profile != null &&
                (string.Equals(image.GetAttribute("dng:thumbnail.type"), "jpeg", StringComparison.OrdinalIgnoreCase)
                 || RawThumbnail.IsJpeg(profile)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var thumbnail = new MagickImage(profile);
                // The embedded JPEG and the RAW can disagree about orientation. One value is
                // chosen from the two, and a single AutoOrient applies it once.
                thumbnail.Orientation = RawThumbnail.ChooseOrientation(thumbnail.Orientation, image.Orientation);
                thumbnail.AutoOrient();
                thumbnail.Thumbnail(new MagickGeometry("640x480>"));
                return new RawPreview
                {
                    Png = thumbnail.ToByteArray(MagickFormat.Png),
                    Details = DescribeRaw(image)
                };
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the catch-all below cannot turn a cancellation into a fallback full
            // decode.
            throw;
        }
        catch (Exception)
        {
            // A camera file can simply carry no embedded JPEG. Falling through keeps every
            // unknown format on the full-read path.
        }

        cancellationToken.ThrowIfCancellationRequested();
        MagickImage raw;
        try
        {
            var settings = new MagickReadSettings();
            settings.SetDefine("dng:read-thumbnail", "true");
            // The full decode is tried with the thumbnail define first, then retried plainly if
            // that read fails.
            raw = new MagickImage(path, settings);
        }
        catch (MagickException)
        {
            raw = new MagickImage(path);
        }

        using (raw)
        {
            // Details are read before AutoOrient and Thumbnail, which act on the image.
            var details = DescribeRaw(raw);

            // Resize before it becomes a PNG: anything approaching the source's full resolution
            // is wasted work for a preview.
            raw.AutoOrient();
            // The ">" geometry only shrinks, so the size check just skips a no-op call.
            if (raw.Width > 640 || raw.Height > 480)
                raw.Thumbnail(new MagickGeometry("640x480>"));

            return new RawPreview { Png = raw.ToByteArray(MagickFormat.Png), Details = details };
        }
    }

    // The dock's "Details" summary for a camera file, built from the handful of values cameras
    // reliably emit, under either their dng: or their exif: attribute name.
    public static string DescribeRaw(MagickImage image)
    {
        return RawDetails.Format(new RawDetailInput
        {
            Make         = FirstAttribute(image, "dng:make", "exif:Make"),
            Model        = FirstAttribute(image, "dng:camera.model.name", "exif:Model"),
            Taken        = FirstAttribute(image, "dng:create.date", "exif:DateTimeOriginal"),
            LensModel    = FirstAttribute(image, "exif:LensModel", "dng:lens.type"),
            Lens         = FirstAttribute(image, "dng:lens"),
            Exposure     = FirstAttribute(image, "dng:exposure.time", "exif:ExposureTime"),
            Aperture     = FirstAttribute(image, "dng:f.number", "exif:FNumber"),
            Iso          = FirstAttribute(image, "dng:iso.setting", "exif:PhotographicSensitivity", "exif:ISOSpeedRatings"),
            Latitude     = FirstAttribute(image, "dng:gps.latitude", "exif:GPSLatitude"),
            Longitude    = FirstAttribute(image, "dng:gps.longitude", "exif:GPSLongitude"),
        });
    }

    /// <summary>
    /// Names are tried in order; the first non-blank value wins, trimmed. Returns null if none has
    /// a value.
    /// </summary>
    private static string? FirstAttribute(MagickImage image, params string[] names)
    {
        foreach (var name in names)
        {
            var value = image.GetAttribute(name);
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        return null;
    }

    public byte[] RenderPng(byte[] source)
    {
        using var image = new MagickImage(source);
        image.AutoOrient();
        return image.ToByteArray(MagickFormat.Png);
    }

    /// <summary>
    /// Reuse of an earlier output is checked only when no OutputBaseName is set (skipExisting),
    /// since a chosen name cannot prove it came from this source.
    /// </summary>
    private static string PlanOutput(ConversionRequest request, string source, OutputFormat format, string extension, out bool already)
    {
        return OutputPathPlanner.ResolveForWrite(
            source,
            request.OutputDirectory(format),
            extension,
            out already,
            request.PlannedBaseName,
            request.ReconvertExisting,
            skipExisting: request.OutputBaseName is null);
    }

    // A JFIF file already inside the limit copies byte for byte. No decode, no re-encode,
    // no loss.
    private static ConversionResult CopyJpeg(string source, ConversionRequest request, CancellationToken cancellationToken)
    {
        // The result is already-converted when an up-to-date output exists; the original is then
        // never deleted.
        string destination = PlanOutput(request, source, OutputFormat.Jpeg, ".jpg", out bool existing);
        if (existing)
            return Already(destination, OutputFormat.Jpeg, lossless: true);

        string temp = destination + ".alltojpg-tmp";
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Written to a temporary name first, so no half-written file is ever seen at the
            // destination.
            File.Copy(source, temp, overwrite: true);
            CommitOutput(temp, destination, cancellationToken);

            // The original is removed only after the output is committed, and a failed removal is
            // a warning, not a failure.
            string? warning = request.DeleteOriginal ? TryDelete(source) : null;
            return new ConversionResult
            {
                Success = true,
                Countable = true,
                OutputPath = destination,
                ActualFormat = OutputFormat.Jpeg,
                LosslessJpegCopy = true,
                Warning = warning
            };
        }
        catch (IOException error)
        {
            return ConversionResult.Fail("Couldn't copy this JFIF file. " + error.Message, retryable: true);
        }
        catch (UnauthorizedAccessException error)
        {
            return ConversionResult.Fail("AllToJPG doesn't have permission to change this file. " + error.Message, false);
        }
        finally
        {
            // Removes the temporary file on every path; after a successful move it no longer
            // exists, so this is a no-op.
            DeleteQuiet(temp);
        }
    }

    // A camera file is decoded in full, turned the right way up, given the camera's basic EXIF
    // and written as PNG when that was asked for, otherwise as JPEG.
    private static ConversionResult WriteRaw(string source, ConversionRequest request, CancellationToken cancellationToken)
    {
        bool wantsPng = request.PreferredFormat == OutputFormat.Png;
        // The destination is planned before the costly decode, so an already-converted RAW is
        // never decoded.
        string destination = PlanOutput(request, source, wantsPng ? OutputFormat.Png : OutputFormat.Jpeg, wantsPng ? ".png" : ".jpg", out bool existing);
        if (existing)
            return Already(destination, wantsPng ? OutputFormat.Png : OutputFormat.Jpeg);

        string temp = destination + ".alltojpg-tmp";
        try
        {
            using var image = new MagickImage(source);
            image.AutoOrient();

            // AutoOrient above physically rotates the pixels, so the tag is stamped back to
            // normal.
            image.Orientation = OrientationType.TopLeft;

            // Runs before ImageAdjustments, so a GPS strip still applies to the copied profile.
            CopyCameraExif(image);
            ImageAdjustments.Apply(image, request.MaxLongEdge, request.RemoveGps);

            if (wantsPng)
                image.Write(temp, MagickFormat.Png);
            else
            {
                // Quality is clamped to 1..100, so 0 becomes 1 and 150 becomes 100.
                image.Quality = (uint)Math.Clamp(request.JpegQuality, 1, 100);
                image.Write(temp, MagickFormat.Jpeg);
            }

            CommitOutput(temp, destination, cancellationToken);

            string? warning = request.DeleteOriginal ? TryDelete(source) : null;
            return new ConversionResult
            {
                Success = true,
                Countable = true,
                OutputPath = destination,
                ActualFormat = wantsPng ? OutputFormat.Png : OutputFormat.Jpeg,
                Warning = warning
            };
        }
        catch (MagickException error)
        {
            return ConversionResult.Fail("Couldn't read this RAW file. " + FirstLine(error.Message), false);
        }
        catch (OutOfMemoryException)
        {
            return ConversionResult.Fail("This RAW file needs more memory than AllToJPG could use.", false);
        }
        catch (IOException error)
        {
            return ConversionResult.Fail("Couldn't write the converted file. " + error.Message, retryable: true);
        }
        catch (UnauthorizedAccessException error)
        {
            return ConversionResult.Fail("AllToJPG doesn't have permission to change this file. " + error.Message, false);
        }
        finally
        {
            DeleteQuiet(temp);
        }
    }

    // The values that describe the camera and the moment are copied into a fresh EXIF profile,
    // and the orientation is set to normal — the pixels are already rotated when this runs.
    private static void CopyCameraExif(MagickImage image)
    {
        // A fresh profile replaces any existing EXIF, and only Make, Model and DateTimeOriginal
        // are carried over.
        var exif = new ExifProfile();
        bool copied = false;

        if (!string.IsNullOrWhiteSpace(image.GetAttribute("dng:make")))
        {
            exif.SetValue(ExifTag.Make, image.GetAttribute("dng:make"));
            copied = true;
        }
        if (!string.IsNullOrWhiteSpace(image.GetAttribute("dng:camera.model.name")))
        {
            exif.SetValue(ExifTag.Model, image.GetAttribute("dng:camera.model.name"));
            copied = true;
        }
        if (DateTimeOffset.TryParse(image.GetAttribute("dng:create.date"), out var taken))
        {
            // EXIF date format: 14:05:09 on the 3rd of March 2021 becomes "2021:03:03 14:05:09",
            // using the parsed offset's local clock time.
            exif.SetValue(ExifTag.DateTimeOriginal, taken.ToString("yyyy:MM:dd HH:mm:ss"));
            copied = true;
        }

        // With nothing copied, the image's EXIF is left untouched.
        if (copied)
        {
            exif.SetValue(ExifTag.Orientation, (ushort)1);
            image.SetProfile(exif);
        }
    }

    // The frames are coalesced first, so every frame is a full picture before ImageAdjustments
    // resizes it.
    private static ConversionResult WriteAnimation(
        MagickImageCollection frames,
        string source,
        ConversionRequest request,
        CancellationToken cancellationToken)
    {
        string destination = PlanOutput(request, source, OutputFormat.Gif, ".gif", out bool existing);
        if (existing)
            return Already(destination, OutputFormat.Gif, animation: true);

        string temp = destination + ".alltojpg-tmp";
        try
        {
            // Coalescing turns delta frames into full frames, so resizing each one cannot misalign
            // partial frames.
            frames.Coalesce();
            foreach (var frame in frames)
                ImageAdjustments.Apply(frame, request.MaxLongEdge, request.RemoveGps);

            // Errors here are not caught locally; they reach Convert's handlers, since this runs
            // inside its try.
            frames.Write(temp, MagickFormat.Gif);
            CommitOutput(temp, destination, cancellationToken);

            string? warning = request.DeleteOriginal ? TryDelete(source) : null;
            return new ConversionResult
            {
                Success = true,
                Countable = true,
                OutputPath = destination,
                ActualFormat = OutputFormat.Gif,
                PreservedAnimation = true,
                Warning = warning
            };
        }
        finally
        {
            DeleteQuiet(temp);
        }
    }

    /// <summary>
    /// Works on a copy: a MagickImage frame is cloned, and any other quantum type is round-tripped
    /// through TIFF bytes, so the collection is never changed.
    /// </summary>
    private static ConversionResult WriteStill<TQuantum>(
        IMagickImage<TQuantum> frame,
        string source,
        ConversionRequest request,
        CancellationToken cancellationToken,
        bool forceJpeg = false)
        where TQuantum : struct, IConvertible
    {
        using MagickImage image = frame is MagickImage already
            ? (MagickImage)already.Clone()
            : new MagickImage(frame.ToByteArray(MagickFormat.Tiff));

        // The source's EXIF and colour profile are kept, but AutoOrient bakes the orientation
        // into the pixels, so the kept EXIF has its orientation reset to normal; otherwise the
        // picture would be rotated twice anywhere that honours the tag.
        byte[]? exifBytes = image.GetExifProfile()?.ToByteArray();
        // The colour profile is held aside and set again after RestoreExif, which changes the
        // image's profiles.
        var colorProfile = image.GetColorProfile();
        image.AutoOrient();
        RestoreExif(image, exifBytes);
        if (colorProfile is not null)
            image.SetProfile(colorProfile);
        ImageAdjustments.Apply(image, request.MaxLongEdge, request.RemoveGps);

        // Transparency means some pixel is actually below full opacity, not just that an alpha
        // channel exists.
        bool transparent = HasTransparency(image);
        OutputFormat format = forceJpeg ? OutputFormat.Jpeg : request.PreferredFormat;
        bool transparencyFallback = false;
        // A transparent picture asked for as JPEG becomes PNG instead. A forced JPEG, for an
        // optional PNG or GIF source, is flattened onto white.
        if (transparent && format == OutputFormat.Jpeg && !forceJpeg)
        {
            format = OutputFormat.Png;
            transparencyFallback = true;
        }

        string extension = format == OutputFormat.Jpeg ? ".jpg" : ".png";
        // The destination is planned only after the format is settled, because the fallback
        // changes both the folder and the extension.
        string destination = PlanOutput(request, source, format, extension, out bool existing);
        if (existing)
            return Already(destination, format, transparencyFallback);

        string temp = destination + ".alltojpg-tmp";
        try
        {
            if (format == OutputFormat.Jpeg)
            {
                image.Quality = (uint)Math.Clamp(request.JpegQuality, 1, 100);
                // Any alpha left at this point is flattened onto white before the JPEG is written.
                if (image.HasAlpha)
                {
                    // Reachable for a WebP shot with a nominally opaque alpha channel. White
                    // matches what viewers assume, and makes the flatten deterministic.
                    image.BackgroundColor = MagickColors.White;
                    image.Alpha(AlphaOption.Remove);
                }
                image.Write(temp, MagickFormat.Jpeg);
            }
            else
            {
                image.Write(temp, MagickFormat.Png);
            }

            CommitOutput(temp, destination, cancellationToken);

            string? warning = request.DeleteOriginal ? TryDelete(source) : null;
            return new ConversionResult
            {
                Success = true,
                Countable = true,
                OutputPath = destination,
                ActualFormat = format,
                UsedTransparencyFallback = transparencyFallback,
                Warning = warning
            };
        }
        finally
        {
            DeleteQuiet(temp);
        }
    }

    // Writes the orientation as normal, both in the kept EXIF and on the image itself.
    private static void RestoreExif(MagickImage image, byte[]? exifBytes)
    {
        // With no usable EXIF, only the image's orientation attribute is reset.
        if (exifBytes is not { Length: > 0 })
        {
            image.Orientation = OrientationType.TopLeft;
            return;
        }

        var exif = new ExifProfile(exifBytes);
        exif.SetValue(ExifTag.Orientation, (ushort)1);
        image.SetProfile(exif);
        image.Orientation = OrientationType.TopLeft;
    }

    private static bool HasTransparency(MagickImage image)
    {
        if (!image.HasAlpha) return false;
        var alpha = image.Statistics().GetChannel(PixelChannel.Alpha);
        if (alpha is null) return false;
        // A minimum alpha below Quantum.Max means at least one pixel is not fully opaque.
        return alpha.Minimum < Quantum.Max;
    }

    /// <summary>
    /// Countable is false so an earlier output reused here is not counted again as a new
    /// conversion.
    /// </summary>
    private static ConversionResult Already(
        string destination,
        OutputFormat format,
        bool transparency = false,
        bool lossless = false,
        bool animation = false) => new()
    {
        Success = true, AlreadyExisted = true, Countable = false,
        OutputPath = destination, ActualFormat = format,
        UsedTransparencyFallback = transparency, LosslessJpegCopy = lossless,
        PreservedAnimation = animation
    };

    /// <summary>
    /// Cancellation is honoured up to the move; once the file is moved, the conversion counts as
    /// done.
    /// </summary>
    internal static void CommitOutput(string temp, string destination, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Remember the name before it becomes visible to any watcher, so the picture we
            // just made cannot be called back into another batch.
            RecentOutputs.Shared.Remember(destination);
            MoveIntoPlace(temp, destination);
        }
        finally
        {
            DeleteQuiet(temp);
        }
    }

    // A file that appeared at the destination while the image was being written is never
    // overwritten; the conversion fails instead.
    private static void MoveIntoPlace(string temp, string destination)
    {
        // Between the check and the move a file can still appear; File.Move without overwrite then
        // throws IOException, which also fails the conversion.
        if (File.Exists(destination))
            throw new IOException("The destination appeared while the image was being written.");

        File.Move(temp, destination);
    }

    // Hands the original to OriginalFileRemover; a failure leaves the original in place and
    // becomes a warning rather than a failed conversion.
    private static string? TryDelete(string source)
    {
        try
        {
            OriginalFileRemover.Remove(source);
            return null;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return "The original is still there: " + error.Message;
        }
    }

    private static void DeleteQuiet(string path)
    {
        // Best effort: failures to remove a leftover temporary file are ignored so they never hide
        // the real result.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static string FirstLine(string message)
    {
        // Split('\n', 2) keeps only the first line; for an empty message the result is "".
        string trimmed = message.Split('\n', 2)[0].Trim();
        return trimmed.Length <= 240 ? trimmed : trimmed[..240];
    }
}
