using System.Reflection;
using BlinkEase.App.Core;
using BlinkEase.Detection;
using BlinkEase.Persistence;

namespace BlinkEase.Tests;

public class LifecycleTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own app-data folder and
    /// camera copy; the app is launched first because its launch sets these statics and the camera
    /// variable too, and would replace this test's folders if it came later.
    /// </summary>
    public LifecycleTests()
    {
        AppHost.Start();
        AppHost.NewAppData();
        AppHost.NewCamera();
        // Creates the store's tables in the new folder; without them storing a session fails,
        // which the store-failure test below makes use of.
        SessionPersistenceMethods.MigrateDatabase().Wait();
    }

    [Fact]
    public async Task StartingStreamsFramesAndStoppingStoresTheSession()
    {
        var lifecycle = AppHost.NewLifecycle(new UserPreferences());
        int starts = 0, frames = 0, stops = 0;
        lifecycle.OnStartStreamingFrames += () => starts++;
        lifecycle.OnAddingFrames += _ => frames++;
        lifecycle.OnStopStreamingFrames += () => stops++;

        await lifecycle.StartStreamingFrames();
        Assert.True(AppHost.WaitUntil(() => lifecycle.CurrentSessionSummary.BlinksCount > 0));
        await lifecycle.StopStreamingFrames();

        Assert.Equal((1, 1), (starts, stops));
        Assert.True(frames >= 20);
        var stored = Assert.Single(await SessionPersistenceMethods.FetchSessionSummaries(DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddHours(1)));
        Assert.Equal(lifecycle.CurrentSessionSummary.BlinksCount, stored.BlinksCount);
        Assert.True(stored.TotalDuration > TimeSpan.FromSeconds(1));
    }

    [Theory]
    [InlineData(30.5, -1, 8, "Low Blinking Rate: 8 BPM")]
    [InlineData(30.5, 27, 8, null)] // no data for one of the five minutes before the current one
    [InlineData(10.5, -1, 8, null)] // the reminder interval has not passed since the start
    [InlineData(30.5, -1, 20, null)] // above the target rate
    public async Task ALowRateReminderNeedsFiveMinutesOfDataAndAFullInterval(double minutesAgo, int missingMinute, int blinksPerMinute, string? reminder)
    {
        // A summary stored for the session id that the next start gets, so the start preloads it.
        while (DateTimeOffset.UtcNow.Second > 55) Thread.Sleep(1000);
        var start = DateTimeOffset.UtcNow.AddMinutes(-minutesAgo);
        var stored = StorageTests.StoredSession(start, TimeSpan.FromMinutes(minutesAgo - 0.5));
        // Unix seconds divided by 60 is the current minute's number, for example 6,000,030 s gives
        // 100,000.
        stored.Summary.Id = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
        // For 30.5 minutes ago this stores minutes 0 to 29 at the given rate; skipping 27 leaves
        // one of minutes 25 to 29, the five before current minute 30, with no data.
        stored.Summary.BlinksByMinute = Enumerable.Range(0, (int)minutesAgo).Where(minute => minute != missingMinute).ToDictionary(minute => (uint)minute, _ => blinksPerMinute);
        await stored.SaveToDatabase();
        var lifecycle = AppHost.NewLifecycle(new UserPreferences());
        var frames = 0;
        lifecycle.OnAddingFrames += _ => frames++;
        var printedBefore = AppHost.Printed.Length;

        await lifecycle.StartStreamingFrames();
        Assert.True(AppHost.WaitUntil(() => frames >= 30));
        await lifecycle.StopStreamingFrames();

        // Only output printed since this test began is searched, so reminders from other tests
        // don't count.
        var reminders = AppHost.Printed[printedBefore..].Split('\n').Where(line => line.Contains("Low Blinking Rate")).ToArray();
        if (reminder is null)
        {
            Assert.Empty(reminders);
        }
        else
        {
            // 15 BPM is the target of fresh UserPreferences; the cases' 8 BPM is below it and 20
            // BPM above.
            Assert.StartsWith($"[notification] {reminder} | Your target rate is 15 BPM.", Assert.Single(reminders));
        }
    }

    [Fact]
    public async Task ARemovedCameraStopsTheSessionWithANotification()
    {
        // With restarting after an error turned off, the session stays stopped, which the check of
        // a single start below relies on.
        var lifecycle = AppHost.NewLifecycle(new UserPreferences { AutoTrackOnError = false });
        int starts = 0, frames = 0, stops = 0;
        lifecycle.OnStartStreamingFrames += () => starts++;
        lifecycle.OnAddingFrames += _ => frames++;
        lifecycle.OnStopStreamingFrames += () => stops++;
        var printedBefore = AppHost.Printed.Length;

        await lifecycle.StartStreamingFrames();
        Assert.True(AppHost.WaitUntil(() => frames > 0));
        // The reader's image list was read when it was created, so later reads fail with an
        // IOException and each frame then comes without a video frame.
        Directory.Delete(Environment.GetEnvironmentVariable("BLINKEASE_CAMERA")!, recursive: true);

        Assert.True(AppHost.WaitUntil(() => stops > 0 && AppHost.Printed[printedBefore..].Contains("[notification] Active Session Stopped")));
        Thread.Sleep(500);
        Assert.Equal(1, starts);
    }

    [Fact]
    public async Task AStopDuringTheRestartDelayKeepsTrackingStopped()
    {
        var lifecycle = AppHost.NewLifecycle(new UserPreferences());
        // The first restart waits a minute; a few seconds keep the test short.
        typeof(DetectionLifecycle).GetField("_lastAutoStartDelay", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(lifecycle, TimeSpan.FromSeconds(4));
        int starts = 0, frames = 0;
        lifecycle.OnStartStreamingFrames += () => starts++;
        lifecycle.OnAddingFrames += _ => frames++;
        var printedBefore = AppHost.Printed.Length;

        await lifecycle.StartStreamingFrames();
        Assert.True(AppHost.WaitUntil(() => frames > 0));
        Directory.Delete(Environment.GetEnvironmentVariable("BLINKEASE_CAMERA")!, recursive: true);
        Assert.True(AppHost.WaitUntil(() => AppHost.Printed[printedBefore..].Contains("[notification] Active Session Stopped")));
        AppHost.NewCamera();
        await lifecycle.StartStreamingFrames();
        // This stop falls inside the 4-second delay that the camera error began; six seconds later
        // starts must still be 2, the first start and the one above.
        await lifecycle.StopStreamingFrames();

        Thread.Sleep(6000);
        Assert.Equal(2, starts);
    }

    [Fact]
    public async Task AStoreFailureWhileEndingAfterACameraErrorIsLogged()
    {
        var lifecycle = AppHost.NewLifecycle(new UserPreferences { AutoTrackOnError = false });
        var frames = 0;
        lifecycle.OnAddingFrames += _ => frames++;

        await lifecycle.StartStreamingFrames();
        Assert.True(AppHost.WaitUntil(() => frames > 0));
        // A store without the sessions table: the session's final update fails.
        SessionPersistenceMethods.AppDataPath = Directory.CreateTempSubdirectory("blinkease-").FullName;
        Directory.Delete(Environment.GetEnvironmentVariable("BLINKEASE_CAMERA")!, recursive: true);

        Assert.True(AppHost.WaitUntil(() => Directory.GetFiles(Path.Combine(UserPreferences.AppDataPath, "logs"))
            .Any(file => File.ReadAllText(file).Contains("Couldn't end or restart the session"))));
    }

    [Fact]
    public async Task WithNoCameraSourceNothingStarts()
    {
        // An empty camera folder has no subfolder, so initializing the capture finds no frame
        // source.
        Environment.SetEnvironmentVariable("BLINKEASE_CAMERA", Directory.CreateTempSubdirectory("blinkease-camera-").FullName);
        var lifecycle = AppHost.NewLifecycle(new UserPreferences());
        var starts = 0;
        lifecycle.OnStartStreamingFrames += () => starts++;

        await lifecycle.StartStreamingFrames();

        Assert.Equal(0, starts);
        var log = Directory.GetFiles(Path.Combine(UserPreferences.AppDataPath, "logs")).Select(File.ReadAllText);
        Assert.Contains(log, text => text.Contains("Couldn't start streaming frames") && text.Contains("No default video source found"));
    }
}
