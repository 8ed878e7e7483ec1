/*
 * Tests of the application host's jobs run against the shared Fixture.Root data folder: saving
 * settings and the registry entries that follow from them, the tray's first-run window, trial
 * counting and a tampered trial record, licence activation against a fake proxy, and update checks
 * against a fake manifest server. The trial test and the update test change shared state, the
 * trial file and an environment variable, and put it back in a finally block so later tests see
 * the original.
 */
using DaldaVik.App;
using DaldaVik.Conversion;
using DaldaVik.Licensing;
using DaldaVik.Platform;
using DaldaVik.Settings;
using DaldaVik.Time;

namespace DaldaVik.Tests;

public class AppJobTests
{
    [Fact]
    public void SavingSettingsNormalisesAndAppliesTheWindowsIntegrations()
    {
        using var host = Fixture.Host(new AppSettings());
        var registry = new WindowsRegistryStore();

        // JpegQuality 150 lies above the accepted range. The assertion below reads settings back
        // through a fresh JsonAppStore, so it checks what was written to disk, expecting 100, and
        // not what the host keeps in memory.
        host.SaveSettings(new AppSettings { JpegQuality = 150, StartWithWindows = true, FixJfifExtension = true });

        Assert.Equal(100, new JsonAppStore(Fixture.Root, JsonAppStore.LoadOrCreateMachineId(Fixture.Root)).LoadSettings().JpegQuality);
        // Every supported extension must carry both verbs. Each command is the quoted executable
        // plus the same flag that Program.Main looks for.
        foreach (var extension in SupportedFormats.AllExtensions)
        {
            Assert.Equal(ContextMenuRegistrar.QuoteCommand(host.ExePath, "--convert-jpg"),
                registry.GetString(ContextMenuRegistrar.VerbKey(extension, "ConvertJpg") + @"\command", ""));
            Assert.Equal(ContextMenuRegistrar.QuoteCommand(host.ExePath, "--convert-png"),
                registry.GetString(ContextMenuRegistrar.VerbKey(extension, "ConvertPng") + @"\command", ""));
        }
        Assert.True(StartupRegistration.IsRegisteredFor(registry, host.ExePath));
        Assert.True(JfifExtensionFix.IsApplied(registry));

        // Saving with StartWithWindows off must delete the Run value, so reading it must give
        // null.
        host.SaveSettings(new AppSettings { StartWithWindows = false });
        Assert.Null(registry.GetString(StartupRegistration.KeyPath, StoreConfig.RunValueName));
    }

    [Fact]
    public void TrayOpensSettingsOnAFirstRunAndExitThreadEndsIt()
    {
        // WinForms can't open windows without an X display, so the test returns early there and
        // counts as passed.
        if (Environment.GetEnvironmentVariable("DISPLAY") is null) return;
        // With no settings.json the host starts as on a first run, and the test expects that to
        // show the settings form.
        File.Delete(Path.Combine(Fixture.Root, "settings.json"));
        var sawSettings = false;
        Fixture.OnUiThread(() =>
        {
            using var host = AppHost.Create(Fixture.Root, startWatcher: true);
            var tray = new TrayApplicationContext(host, openLicense: false, debugShowMenu: false);
            // The timer ticks on the UI thread once Application.Run pumps messages. It stops
            // itself after 300 ms, notes whether a SettingsForm is visible, and calls ExitThread
            // so that Run returns and the assertion can read the flag.
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                sawSettings = Application.OpenForms.OfType<SettingsForm>().Any(form => form.Visible);
                tray.ExitThread();
            };
            timer.Start();
            Application.Run(tray);
        });

        Assert.True(sawSettings);
    }

    [Fact]
    public void TrialCountsConversionsAndAnEditedRecordLocks()
    {
        var dir = Fixture.TempDir();
        using var host = Fixture.Host(new AppSettings());
        // The shared root may already hold conversions from other tests, so only the increase of
        // one is checked.
        var before = host.Entitlement.ConversionsUsed;

        Assert.True(host.ConvertFile(Fixture.Image(Path.Combine(dir, "one.webp"))).Success);
        Assert.Equal(EntitlementKind.Trial, host.Entitlement.Kind);
        Assert.Equal(before + 1, host.Entitlement.ConversionsUsed);

        var trial = Path.Combine(Fixture.Root, "trial.json");
        var original = File.ReadAllText(trial);
        try
        {
            // Moving baseline from 0 to -40 keeps the JSON valid but the record no longer
            // verifies. The next conversion is then refused and the headline reports it.
            File.WriteAllText(trial, original.Replace("\"baseline\": 0", "\"baseline\": -40"));
            var refused = host.ConvertFile(Fixture.Image(Path.Combine(dir, "two.webp")));
            Assert.False(refused.Success);
            Assert.Equal("Trial record couldn't be verified", host.Entitlement.Headline);
        }
        finally
        {
            // The original record is written back so that later tests sharing Fixture.Root still
            // have a usable trial.
            File.WriteAllText(trial, original);
        }
    }

    [Fact]
    public async Task ActivationReportsTheProxysRefusalAndNetworkFailures()
    {
        // The proxy refuses every request with 404 and echoes the request path. The expected
        // message therefore also shows the call went to the base URL plus "/activate", giving
        // "/licenses/activate".
        using var proxy = new FakeServer((path, body) =>
            (404, "{\"ok\": false, \"error\": \"The license key is not known (" + path + ").\"}"));
        var dir = Fixture.TempDir();
        var store = new JsonAppStore(dir, JsonAppStore.LoadOrCreateMachineId(dir));
        // Only ApiBase is replaced in the options loaded from config, so both services differ only
        // in where they connect.
        EntitlementService Service(string apiBase) => new(store,
            new CreemLicenseProvider(new HttpClient(), CreemOptions.FromConfig() with { ApiBase = apiBase }, Environment.MachineName),
            new SystemClock());

        var service = Service(proxy.Url + "licenses");
        Assert.Equal("The license key is not known (/licenses/activate).", await service.ActivateAsync("KEY-1", CancellationToken.None));
        Assert.Contains("\"key\":\"KEY-1\"", proxy.Bodies.Single());
        // A refused activation must leave no licence in the store.
        Assert.False(service.LoadOffline().IsLicensed);

        // The test relies on nothing listening on the port from FreePort. The connection then
        // fails, and ActivateAsync returns a message instead of throwing.
        Assert.StartsWith("Couldn't reach the license server.",
            await Service($"http://127.0.0.1:{FakeServer.FreePort()}/licenses").ActivateAsync("KEY-1", CancellationToken.None));
    }

    [Fact]
    public async Task UpdateCheckIsUpToDateForAnOlderReleaseAndFailsOnABadManifest()
    {
        // Going by the test name, 1.0.0 is older than the running build, so the check gives
        // UpToDate. The 64 'a' characters only fill the 64 hex digits a SHA-256 field holds.
        var manifest = "{\"version\": \"1.0.0\", \"url\": \"https://downloads.example/AllToJPG.exe\", \"sha256\": \"" + new string('a', 64) + "\"}";
        // The lambda captures the manifest variable, so assigning it later changes what this same
        // server answers.
        using var server = new FakeServer((_, _) => (200, manifest));
        Environment.SetEnvironmentVariable("ALLTOJPG_UPDATE_URL", server.Url + "version.json");
        try
        {
            using var host = Fixture.Host(new AppSettings());
            var updates = new UpdateService(host, new SynchronizationContext(), () => { });

            Assert.Equal(UpdateCheckOutcome.UpToDate, await updates.CheckAsync(manual: false, showMessages: false));
            // An up-to-date result still records when the check ran.
            Assert.NotNull(host.Settings.LastUpdateCheckUtc);
            manifest = "not json";
            Assert.Equal(UpdateCheckOutcome.Failed, await updates.CheckAsync(manual: false, showMessages: false));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ALLTOJPG_UPDATE_URL", null);
        }
    }
}
