/*
 * Licensing and feedback tests. They check trial limits under a TestClock that a test can move,
 * with a store whose trial record is mirrored to a marker file, and that an edited saved licence
 * is rejected. They also check how each licence provider turns canned server replies into
 * refusals, and the feedback client's sent, rate-limited, invalid and offline outcomes.
 */
using DaldaVik.Feedback;
using DaldaVik.Licensing;

namespace DaldaVik.Tests;

public class LicensingTests
{
    /// <summary>
    /// Captured once for the class, so every Trial() clock starts at the same instant and day
    /// offsets count from it.
    /// </summary>
    private static readonly DateTimeOffset Start = DateTimeOffset.UtcNow;

    private static (JsonAppStore Store, EntitlementService Service, TestClock Clock) Trial()
    {
        var dir = Fixture.TempDir();
        // The fixed machine id and a marker file in its own subfolder give each trial a store
        // separate from the shared fixture root.
        var store = new JsonAppStore(dir, "machine-0123456789abcdef", marker: new FileTrialMirror(Path.Combine(dir, "marker", "trial-mark.json")));
        var clock = new TestClock(Start);
        var service = new EntitlementService(store, new CreemLicenseProvider(new HttpClient(), CreemOptions.FromConfig(), "pc"), clock);
        // LoadOffline is called once here so that the trial starts at Start, before any test moves
        // the clock.
        service.LoadOffline();
        return (store, service, clock);
    }

    [Fact]
    public void TrialEndsAfterFiftyOutputsOrSevenDays()
    {
        var (store, service, clock) = Trial();
        // Forty-nine outputs recorded straight on the store still leave a trial. The fiftieth,
        // recorded through the service, makes 50 and locks it.
        for (var i = 0; i < 49; i++) store.RecordOutput($"/out/{i}.jpg");
        Assert.Equal(EntitlementKind.Trial, service.LoadOffline().Kind);
        Assert.Equal(EntitlementKind.Locked, service.RecordConversion("/out/49.jpg").Kind);

        (_, service, clock) = Trial();
        clock.UtcNow = Start.AddDays(7).AddMinutes(-1);
        Assert.Equal(EntitlementKind.Trial, service.LoadOffline().Kind);
        clock.UtcNow = Start.AddDays(8);
        Assert.Equal("Trial ended", service.LoadOffline().Headline);
    }

    [Fact]
    public void ClockSetBackIsMeasuredFromTheLastRun()
    {
        var (_, service, clock) = Trial();
        // Five days in, 7 - 5 = 2 days remain. Setting the clock back to day 1 still gives 2,
        // because time is counted from the last run at day 5.
        clock.UtcNow = Start.AddDays(5);
        Assert.Equal(2, service.LoadOffline().DaysRemaining);
        clock.UtcNow = Start.AddDays(1);
        Assert.Equal(2, service.LoadOffline().DaysRemaining);
    }

    [Fact]
    public void AnOutputCountsOnceAndADeletedRecordComesBackFromTheMarker()
    {
        var (store, service, _) = Trial();
        service.RecordConversion("/out/a.jpg");
        // Recording the same output path twice counts it only once.
        Assert.Equal(1, service.RecordConversion("/out/a.jpg").ConversionsUsed);

        // After the trial file is deleted, LoadOffline brings back the count of 1 from the marker
        // and writes the file again.
        File.Delete(store.TrialPath);
        Assert.Equal(1, service.LoadOffline().ConversionsUsed);
        Assert.True(File.Exists(store.TrialPath));
    }

    [Fact]
    public void ASavedLicenseWhoseFileWasEditedReadsAsMissing()
    {
        var (store, service, _) = Trial();
        store.SaveLicense(new StoredLicense { Provider = "creem", LicenseKey = "KEY", InstanceId = "ins_1", ActivatedAt = Start, LastValidatedAt = Start });
        Assert.Equal(EntitlementKind.Licensed, service.LoadOffline().Kind);

        // Changing ins_1 to ins_2 keeps the JSON valid, but the store rejects the record.
        // LoadLicense gives null and the entitlement falls back to Trial.
        File.WriteAllText(store.LicensePath, File.ReadAllText(store.LicensePath).Replace("ins_1", "ins_2"));
        Assert.Null(store.LoadLicense());
        Assert.Equal(EntitlementKind.Trial, service.LoadOffline().Kind);
    }

    [Theory]
    [InlineData("{\"ok\": false, \"error\": \"Unknown key.\"}", "Unknown key.")]
    [InlineData("{\"ok\": true, \"status\": \"disabled\"}", "This license is disabled.")]
    [InlineData("{\"ok\": true, \"status\": \"active\", \"expires_at\": \"2020-01-01T00:00:00Z\"}", "This license has expired.")]
    public async Task CreemRefusals(string reply, string error)
    {
        // Each canned reply is refused and counts as definitive, including an "active" status
        // whose expiry has passed.
        var provider = new CreemLicenseProvider(new HttpClient(new CannedHandler(reply)), CreemOptions.FromConfig(), "pc");
        var result = await provider.ActivateAsync("KEY", CancellationToken.None);
        Assert.True(result.DefinitiveRejection);
        Assert.Equal(error, result.Error);
    }

    [Theory]
    [InlineData("{\"success\": false, \"message\": \"That license does not exist.\"}", "That license does not exist.")]
    [InlineData("{\"success\": true, \"purchase\": {\"refunded\": true}}", "This purchase was refunded.")]
    [InlineData("{\"success\": true, \"purchase\": {\"chargebacked\": true}}", "This purchase was charged back.")]
    public async Task GumroadRefusals(string reply, string error)
    {
        // Here refusals show as IsActive false; for a refunded or charged-back purchase the
        // provider writes its own message.
        var provider = new GumroadLicenseProvider(new HttpClient(new CannedHandler(reply)), new GumroadOptions("https://api.example/verify", "alltojpg"));
        var result = await provider.ActivateAsync("KEY", CancellationToken.None);
        Assert.False(result.IsActive);
        Assert.Equal(error, result.Error);
    }

    [Fact]
    public async Task FeedbackIsSentOrFallsBackToCopyAndMail()
    {
        var status = 200;
        // The lambda captures status, so later assignments change the server's reply code.
        using var server = new FakeServer((_, _) => (status, "{}"));
        var client = new FeedbackClient(null, server.Url + "feedback", "help@app.example");
        var diagnostics = FeedbackClient.CreateDiagnostics("1.1.10", "Windows 11", ".NET Framework 4.8", EntitlementKind.Trial);

        Assert.True((await client.SendAsync("Great app", "me@example.org", diagnostics)).Success);
        Assert.Contains("\"message\":\"Great app\"", server.Bodies.Single());
        status = 429;
        Assert.True((await client.SendAsync("Again", null, null)).RateLimited);
        // A whitespace-only message is marked Invalid and never sent: three sends leave only two
        // bodies on the server.
        Assert.True((await client.SendAsync("  ", null, null)).Invalid);
        Assert.Equal(2, server.Bodies.Count);

        // With no server to reach, the result carries the payload text and a mailto link, whose
        // subject and body are percent-encoded with a space as %20.
        var offline = new FeedbackClient(null, $"http://127.0.0.1:{FakeServer.FreePort()}/feedback", "help@app.example");
        var failed = await offline.SendAsync("It crashed", "me@example.org", diagnostics);
        Assert.False(failed.Success || failed.Invalid || failed.RateLimited);
        Assert.Contains("It crashed", failed.PayloadText);
        Assert.StartsWith("mailto:help@app.example?subject=AllToJPG%20feedback&body=It%20crashed", failed.MailtoUri);
    }
}
