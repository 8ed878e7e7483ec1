/*
 * End-to-end conversion tests on images made on the fly with Magick.NET. They cover the Explorer
 * verbs through Program.Main, the rules ConvertFile applies, one drop batch at a time, RAW files
 * through the inbox, the watched folder, and clipboard conversion. Most tests build a host from
 * Fixture.Host and check the files it writes and the flags on the result.
 */
using DaldaVik.App;
using DaldaVik.Conversion;
using DaldaVik.Settings;
using ImageMagick;
using ImageConverter = DaldaVik.Conversion.ImageConverter;

namespace DaldaVik.Tests;

public class ConversionJobTests
{
    [Fact]
    public void ExplorerVerbsConvertWhereTheSettingsSay()
    {
        var source = Fixture.TempDir();
        var output = Fixture.TempDir();
        // The host is disposed at once; it is created only so these settings are saved in the data
        // root before Program.Main builds its own host.
        Fixture.Host(new AppSettings { DestinationFolder = output, SubfolderMode = SubfolderMode.ByFormat }).Dispose();
        var webp = Fixture.Image(Path.Combine(source, "beach.webp"));
        var tiff = Path.Combine(source, "scan.tif");
        using (var image = new MagickImage(MagickColors.Blue, 40, 30)) image.Write(tiff, MagickFormat.Tiff);

        // Main returns 0 only when every non-RAW file converts. ByFormat places each output in a
        // subfolder named after its format, PNG or JPG, as the asserts below expect.
        Assert.Equal(0, Program.Main(["--convert-png", webp]));
        Assert.Equal(0, Program.Main(["--convert-jpg", tiff]));

        Assert.Equal(MagickFormat.Png, new MagickImageInfo(Path.Combine(output, "PNG", "beach.png")).Format);
        Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(Path.Combine(output, "JPG", "scan.jpg")).Format);
        // A source that doesn't exist must end with exit code 1.
        Assert.Equal(1, Program.Main(["--convert-jpg", Path.Combine(source, "gone.webp")]));
    }

    [Fact]
    public void ConvertFileFollowsTheConversionRules()
    {
        var dir = Fixture.TempDir();
        using var host = Fixture.Host(new AppSettings { PreserveAnimation = true });

        var clear = Path.Combine(dir, "clear.webp");
        // A fully transparent image can't become a JPEG without losing its alpha, so the result is
        // expected as a .png with the fallback flag set.
        using (var image = new MagickImage(MagickColors.Transparent, 20, 20)) image.Write(clear, MagickFormat.WebP);
        var fallback = host.ConvertFile(clear, OutputFormat.Jpeg);
        Assert.True(fallback.UsedTransparencyFallback);
        Assert.Equal(".png", Path.GetExtension(fallback.OutputPath));

        // Two frames with a delay make an animated WebP. With PreserveAnimation on, a JPEG request
        // keeps both frames, and reading the output as a collection checks that it holds 2.
        var animated = Path.Combine(dir, "moving.webp");
        using (var frames = new MagickImageCollection())
        {
            frames.Add(new MagickImage(MagickColors.Red, 20, 20) { AnimationDelay = 10 });
            frames.Add(new MagickImage(MagickColors.Green, 20, 20) { AnimationDelay = 10 });
            frames.Write(animated, MagickFormat.WebP);
        }
        var gif = host.ConvertFile(animated, OutputFormat.Jpeg);
        Assert.True(gif.PreservedAnimation);
        using (var written = new MagickImageCollection(gif.OutputPath!)) Assert.Equal(2, written.Count);

        var jfif = Path.Combine(dir, "photo.jfif");
        using (var image = new MagickImage(MagickColors.Orange, 30, 20)) image.Write(jfif, MagickFormat.Jpeg);
        // A .jfif file already holds JPEG data, so byte-for-byte equal output shows it was copied,
        // not encoded again.
        var copy = host.ConvertFile(jfif, OutputFormat.Jpeg);
        Assert.True(copy.LosslessJpegCopy);
        Assert.Equal(File.ReadAllBytes(jfif), File.ReadAllBytes(copy.OutputPath!));
        // sysfs takes no new files, even from root: the copy's refusal comes back as a result.
        var refused = new ImageConverter().Convert(new ConversionRequest { SourcePath = jfif, DestinationDirectory = "/sys", SubfolderMode = SubfolderMode.Off });
        // Neither flag may be set: the refused write counts as a final failure, not one to retry.
        Assert.False(refused.Success || refused.Retryable);

        var large = Fixture.Image(Path.Combine(dir, "large.webp"), 3000, 1000);
        // A 3000 by 1000 image with a long-edge limit of 1920 is scaled to a width of 1920, and by
        // ratio a height of 640. Only the width is asserted.
        var shrunk = host.ConvertFile(large, OutputFormat.Jpeg, maxLongEdge: 1920);
        Assert.Equal(1920u, new MagickImageInfo(shrunk.OutputPath!).Width);

        var located = Path.Combine(dir, "located.jfif");
        using (var image = new MagickImage(MagickColors.Gray, 30, 20))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.GPSLatitude, new[] { new Rational(59, 1), new Rational(20, 1), new Rational(0, 1) });
            exif.SetValue(ExifTag.GPSLatitudeRef, "N");
            image.SetProfile(exif);
            image.Write(located, MagickFormat.Jpeg);
        }
        var stripped = host.ConvertFile(located, OutputFormat.Jpeg, removeGps: true);
        using (var output = new MagickImage(stripped.OutputPath!))
            Assert.DoesNotContain(output.GetExifProfile()?.Values ?? [], value => value.Tag.ToString().StartsWith("GPS"));

        // A second host on the same root, given the same conversion, must report AlreadyExisted
        // with the same output path.
        using (var second = AppHost.Create(Fixture.Root, startWatcher: false))
        {
            var again = second.ConvertFile(large, OutputFormat.Jpeg, maxLongEdge: 1920);
            Assert.True(again.AlreadyExisted);
            Assert.Equal(shrunk.OutputPath, again.OutputPath);
        }

        // A log of three-byte characters passes 300,000 bytes long before 120,000 characters.
        File.WriteAllText(Path.Combine(Fixture.Root, "log.txt"), new string('€', 100_001));
        // 100,001 characters of 3 bytes each make 300,003 bytes, and a conversion must still
        // succeed with that log present.
        Assert.True(host.ConvertFile(Fixture.Image(Path.Combine(dir, "logged.webp"))).Success);

        // A path with no file sets Missing. An existing but unsupported file fails without being
        // called missing.
        Assert.True(host.ConvertFile(Path.Combine(dir, "vanished.webp")).Missing);
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "text");
        var unsupported = host.ConvertFile(Path.Combine(dir, "notes.txt"));
        Assert.False(unsupported.Success || unsupported.Missing);
    }

    [Fact]
    public void DroppedFilesConvertAsOneBatchAndASecondIsRefused()
    {
        var dir = Fixture.TempDir();
        using var host = Fixture.Host(new AppSettings());
        var files = new[] { Fixture.Image(Path.Combine(dir, "a.webp")), Fixture.Image(Path.Combine(dir, "b.webp")) };
        // The first batch blocks on this event, so it is still running when the second
        // TryBeginBatch is tried. Without it the first batch could finish and the second be
        // accepted.
        using var release = new ManualResetEventSlim();
        var finished = new TaskCompletionSource<string>();
        // The handler is attached before the batch starts so that a fast finish can't be missed.
        host.ConversionFinished += summary => finished.TrySetResult(summary);

        Assert.True(host.TryBeginBatch(files, (path, token) =>
        {
            release.Wait(token);
            return host.ConvertFile(path, cancellationToken: token);
        }));
        Assert.False(host.TryBeginBatch(files, (path, token) => host.ConvertFile(path, cancellationToken: token)));
        release.Set();

        // The 30-second limit stops a stalled batch from hanging the test run.
        Assert.True(finished.Task.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal("Converted 2 file(s).", finished.Task.Result);
        // With default settings each output is written beside its source as a .jpg.
        Assert.True(File.Exists(Path.Combine(dir, "a.jpg")) && File.Exists(Path.Combine(dir, "b.jpg")));
    }

    [Fact]
    public void RawFilesFromTheInboxConvertHeadlessAndPreview()
    {
        var dir = Fixture.TempDir();
        using var host = Fixture.Host(new AppSettings { PreviewRawBeforeConverting = true });
        var raw = Fixture.Raw(Path.Combine(dir, "shot.nef"));

        RawInbox.Add(Fixture.Root, [new RawInboxItem(raw, OutputFormat.Jpeg)]);
        // An empty list still converts shot.nef, so the batch also takes the inbox entries. Take
        // afterwards finds the inbox empty.
        host.RunRawBatch([]);

        Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(Path.Combine(dir, "shot.jpg")).Format);
        Assert.Empty(RawInbox.Take(Fixture.Root));
        // The preview returns PNG bytes, and its details start with the camera model of the
        // fixture's RAW file.
        var preview = new ImageConverter().RenderRawPreview(raw);
        Assert.Equal(MagickFormat.Png, new MagickImageInfo(preview.Png!).Format);
        Assert.StartsWith("TestCam Model X", preview.Details);
    }

    [Fact]
    public void WatchedFolderConvertsNewFilesButNotItsOwnOutput()
    {
        var watched = Fixture.TempDir();
        using var host = Fixture.Host(new AppSettings
        {
            ExtraFolders = [watched], PreferredFormat = OutputFormat.Png, ConvertPngAndGif = true,
        }, startWatcher: true);
        var staging = Fixture.Image(Path.Combine(Fixture.TempDir(), "arrived.webp"));

        // Copying from a staging folder makes the file appear in the watched folder as a new
        // arrival.
        File.Copy(staging, Path.Combine(watched, "arrived.webp"));

        var png = Path.Combine(watched, "arrived.png");
        // Polls up to 100 times at 100 ms, so the watcher gets about 10 seconds to write the PNG.
        for (var i = 0; i < 100 && !File.Exists(png); i++) Thread.Sleep(100);
        Assert.True(File.Exists(png));
        // The 2.5 s wait gives the watcher time to react to the PNG it wrote. If it converted its
        // own output, a third file would show up in the listing below.
        Thread.Sleep(2500);
        Assert.Equal(["arrived.png", "arrived.webp"], Directory.GetFiles(watched).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void ClipboardImagesAreNamedFromTheirSourceAndSavedToTheClipboardFolder()
    {
        var output = Fixture.TempDir();
        using var host = Fixture.Host(new AppSettings { DestinationFolder = output });
        var temp = Path.Combine(Fixture.TempDir(), "clip.png");
        using (var image = new MagickImage(MagickColors.Purple, 20, 20)) image.Write(temp, MagickFormat.Png);

        // BaseNameFrom turns the URL into "cat photo": %20 is decoded and the query and extension
        // are dropped. The image is then saved as JPEG in the destination folder.
        var result = host.ConvertClipboardImage(temp, ClipboardMonitor.BaseNameFrom("https://cdn.example/img/cat%20photo.webp?w=300"));

        Assert.Equal(Path.Combine(output, "cat photo.jpg"), result.OutputPath);
        Assert.Equal(output, host.ClipboardOutputFolder());
    }

    [Fact]
    public void ConvertNowTakesAWebPThisProcessCopied()
    {
        if (Environment.GetEnvironmentVariable("DISPLAY") is null) return;
        var output = Fixture.TempDir();
        using var host = Fixture.Host(new AppSettings { DestinationFolder = output });
        var webp = File.ReadAllBytes(Fixture.Image(Path.Combine(Fixture.TempDir(), "copied.webp")));
        string first = "", second = "";
        Fixture.OnUiThread(() =>
        {
            // The WebP bytes go on the clipboard under the "image/webp" format, which ConvertNow
            // is expected to read.
            Clipboard.SetData("image/webp", webp);
            using var monitor = new ClipboardMonitor(host);
            first = monitor.ConvertNow();
            // The second call sees the same clipboard content. The test expects it to be
            // recognised as already converted, so only one .jpg exists.
            second = monitor.ConvertNow();
        });

        Assert.StartsWith("Saved copied-image-", first);
        Assert.Single(Directory.GetFiles(output, "*.jpg"));
        Assert.Equal("The clipboard already holds the picture AllToJPG converted.", second);
    }
}
