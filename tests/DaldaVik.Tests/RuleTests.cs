using DaldaVik.App;
using DaldaVik.Conversion;
using DaldaVik.Licensing;
using DaldaVik.Platform;
using DaldaVik.Settings;
using DaldaVik.Updates;

namespace DaldaVik.Tests;

public class RuleTests
{
    [Fact]
    public void OutputPathsNeverReplaceTheOriginalAndReuseOnlyUpToDateOutputs()
    {
        var dir = Fixture.TempDir();
        var source = Path.Combine(dir, "photo.webp");
        File.WriteAllText(source, "source");

        Assert.Equal(Path.Combine(dir, "JPG"), OutputFolders.Resolve(source, null, SubfolderMode.ByFormat, OutputFormat.Jpeg));
        Assert.Equal(Path.Combine(dir, "AllToJPG"), OutputFolders.Resolve(source, null, SubfolderMode.OneFolder, OutputFormat.Png));
        Assert.Equal(dir, OutputFolders.Resolve(source, null, SubfolderMode.Off, OutputFormat.Png));
        Assert.True(OutputFolders.IsInsideManagedFolder(Path.Combine(dir, "PNG", "photo.png")));
        Assert.True(OutputFolders.IsInsideAnyOutputFolder(Path.Combine(dir, "JPG", "photo.jpg"), null, SubfolderMode.ByFormat));
        Assert.False(OutputFolders.IsInsideAnyOutputFolder(source, null, SubfolderMode.ByFormat));
        Assert.Equal("photo-1920", OutputPathPlanner.FileBaseName(source, null, 1920, addSizeToFileName: true));
        Assert.Equal(Path.Combine(dir, "photo-2.webp"), OutputPathPlanner.ResolveForWrite(source, dir, ".webp", out _));

        var earlier = Path.Combine(dir, "photo.jpg");
        File.WriteAllText(earlier, "old");
        File.SetLastWriteTimeUtc(earlier, File.GetLastWriteTimeUtc(source).AddMinutes(-5));
        Assert.Equal(Path.Combine(dir, "photo-2.jpg"), OutputPathPlanner.ResolveForWrite(source, dir, ".jpg", out var stale));
        Assert.False(stale);
        File.SetLastWriteTimeUtc(earlier, File.GetLastWriteTimeUtc(source).AddMinutes(5));
        Assert.Equal(earlier, OutputPathPlanner.ResolveForWrite(source, dir, ".jpg", out var reused));
        Assert.True(reused);
    }

    [Fact]
    public void InputFilterSkipsOwnOutputAndOptionalFormatsUnlessAsked()
    {
        var dir = Fixture.TempDir();
        var recent = new RecentOutputs(TimeSpan.FromMinutes(1));
        File.WriteAllText(Path.Combine(dir, "shot.webp"), "x");

        Assert.True(InputFilter.ShouldProcess(Path.Combine(dir, "shot.webp"), false, recent));
        Assert.False(InputFilter.ShouldProcess(Path.Combine(dir, "icon.png"), false, recent));
        Assert.True(InputFilter.ShouldProcess(Path.Combine(dir, "icon.png"), true, recent));
        Assert.False(InputFilter.ShouldProcess(Path.Combine(dir, "shot.png"), true, recent));
        Assert.False(InputFilter.ShouldProcess(Path.Combine(dir, "GIF", "other.webp"), false, recent));
        recent.Remember(Path.Combine(dir, "made.tif"));
        Assert.False(InputFilter.ShouldProcess(Path.Combine(dir, "made.tif"), false, recent));
    }

    [Fact]
    public void OldSettingsMigrateToASubfolderMode()
    {
        Assert.Equal(SubfolderMode.Off, JsonAppStore.ReadSettings("{\"useConvertedSubfolder\": false}").SubfolderMode);
        var legacy = JsonAppStore.ReadSettings("{\"jpegQuality\": 0}");
        Assert.Equal((SubfolderMode.OneFolder, "AllToJPG-Converted", 1), (legacy.SubfolderMode, legacy.OneFolderName, legacy.JpegQuality));
        var current = JsonAppStore.ReadSettings("{\"subfolderMode\": \"byFormat\", \"maxLongEdge\": 2000, \"clipboardMode\": \"automatic\"}");
        Assert.Equal((SubfolderMode.ByFormat, 0, ClipboardMode.Automatic), (current.SubfolderMode, current.MaxLongEdge, current.ClipboardMode));
    }

    [Fact]
    public void StartupEntryBelongsOnlyToTheSameExecutable()
    {
        var registry = new WindowsRegistryStore();
        Assert.Equal(@"C:\a b\x.exe", StartupRegistration.ExecutableOf(@"C:\a b\x.exe --autostart"));
        Assert.Equal(@"C:\a b\x.exe", StartupRegistration.ExecutableOf("\"C:\\a b\\x.exe\" --autostart"));
        StartupRegistration.Apply(registry, true, @"C:\Apps\AllToJPG.exe");
        Assert.True(StartupRegistration.IsRegisteredFor(registry, "\"C:\\apps\\alltojpg.exe\""));
        Assert.False(StartupRegistration.IsRegisteredFor(registry, @"D:\Other\AllToJPG.exe"));
        StartupRegistration.Apply(registry, false, @"C:\Apps\AllToJPG.exe");
        Assert.False(StartupRegistration.IsRegisteredFor(registry, @"C:\Apps\AllToJPG.exe"));
    }

    [Fact]
    public void UpdateManifestMustBeValidNewerAndDue()
    {
        var hash = new string('A', 64);
        Assert.Null(UpdateManifest.Parse("{\"version\": \"1.2\", \"url\": \"http://x.example/a.exe\", \"sha256\": \"" + hash + "\"}"));
        Assert.Null(UpdateManifest.Parse("{\"version\": \"1.2\", \"url\": \"https://x.example/a.exe\", \"sha256\": \"abc\"}"));
        Assert.Null(UpdateManifest.Parse("null"));
        var manifest = UpdateManifest.Parse("{\"version\": \"v1.1.10-beta\", \"url\": \"https://x.example/a.exe\", \"sha256\": \"" + hash + "\"}")!;
        Assert.False(manifest.IsNewerThan(new Version(1, 1, 10)));
        Assert.True(manifest.IsNewerThan(new Version(1, 1, 9, 7)));

        var now = DateTimeOffset.UtcNow;
        Assert.False(UpdateManifest.ShouldAutoCheck(false, null, now));
        Assert.False(UpdateManifest.ShouldAutoCheck(true, now.AddHours(-23), now));
        Assert.True(UpdateManifest.ShouldAutoCheck(true, now.AddHours(-24), now));
        Assert.True(UpdateManifest.ShouldAutoCheck(true, now.AddHours(2), now));
    }

    [Fact]
    public void RawDetailsReadAtAGlance()
    {
        Assert.Equal("Canon EOS R5\nLens: 24-105 mm f/4.0\n1/250 s · f/2.8 · ISO 640\nGPS: yes", RawDetails.Format(new RawDetailInput
        {
            Make = "Canon", Model = "EOS R5", Lens = "24-105 mm f/4-4", Exposure = "1/250", Aperture = "2.8", Iso = "640.4",
            Latitude = "52 deg 31'", Longitude = "13 deg 24'",
        }));
        Assert.Equal("2.5 s\nGPS: no", RawDetails.Format(new RawDetailInput { Exposure = "5/2", Latitude = "0 deg 0'", Longitude = "0 deg 0'" }));
        Assert.Equal("Lens: Sigma Art 35mm", RawDetails.Format(new RawDetailInput { LensModel = "Sigma Art 35mm", Lens = "35-35 mm f/1.4-1.4" }).Split('\n')[0]);
    }

    [Fact]
    public void RawSessionAsksThenAppliesToAllThenLingersAndEnds()
    {
        var now = DateTimeOffset.UtcNow;
        var session = new RawSession(() => now);
        session.Add("a.nef");
        session.Add("A.NEF");
        session.Add("b.nef", OutputFormat.Png);
        Assert.Equal(2, session.Count);
        Assert.Equal(RawSessionAction.ShowPrompt, session.NextAction());
        session.Decide(OutputFormat.Jpeg, 80, applyAll: true);
        session.Advance();
        Assert.Equal((RawSessionAction.ConvertCurrent, OutputFormat.Jpeg), (session.NextAction(), session.InitialFormat(OutputFormat.Png)));
        session.Cancel();
        Assert.Equal(RawSessionAction.FinishPass, session.NextAction());
        session.Advance();
        Assert.Equal(RawSessionAction.Wait, session.NextAction());
        now = now.AddSeconds(3);
        Assert.Equal(RawSessionAction.Wait, session.NextAction(busy: true));
        Assert.Equal(RawSessionAction.Done, session.NextAction());
        session.Add("c.nef");
        Assert.Equal((RawSessionAction.ShowPrompt, false), (session.NextAction(), session.CancelAll));
    }

    [Fact]
    public void BatchTakesFilesAddedWhileItRunsAndClosesWhenDone()
    {
        var list = new BatchFileList(["a.webp"], keepOpen: true);
        var seen = new List<string>();
        var progress = new List<BatchProgress>();
        var result = BatchConverter.Run(list, (path, _) =>
        {
            seen.Add(path);
            if (path == "a.webp") { list.TryAdd("b.webp"); list.TryAdd("A.webp"); }
            if (path == "b.webp") list.Complete();
            return path == "b.webp" ? ConversionResult.Fail("bad") : new ConversionResult { Success = true, Countable = true };
        }, new Progress(progress), CancellationToken.None);

        Assert.Equal(["a.webp", "b.webp"], seen);
        Assert.Equal(new BatchResult(1, 1, 2, false), result);
        Assert.Equal(2, progress.Last().Total);
        Assert.False(list.TryAdd("c.webp"));
        Assert.Equal("Converted 1 file(s). 1 failed — see the log.", result.ToString());
    }

    [Fact]
    public void ClipboardLinksNameAndGateTheOffer()
    {
        Assert.False(ClipboardMonitor.WorthAsking(null));
        Assert.False(ClipboardMonitor.WorthAsking("https://x.example/p/photo.JPG"));
        Assert.True(ClipboardMonitor.WorthAsking("https://x.example/p/photo"));
        Assert.Equal(".avif", ClipboardMonitor.ExtensionOf("data:image/avif;base64,AAAA"));
        Assert.Equal(".webp", ClipboardMonitor.ExtensionOf("https://x.example/render?id=3&format=webp"));
        Assert.Equal("my pic", ClipboardMonitor.BaseNameFrom("https://x.example/a/__my%20pic_.heic"));
        Assert.StartsWith("copied-image-", ClipboardMonitor.BaseNameFrom("https://x.example/a/.webp"));
    }

    private sealed class Progress(List<BatchProgress> seen) : IProgress<BatchProgress>
    {
        public void Report(BatchProgress value) => seen.Add(value);
    }
}
