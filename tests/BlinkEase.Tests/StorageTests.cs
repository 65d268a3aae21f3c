/*
 * Checks the session store end to end. A session is built with a preloaded summary and saved, and
 * may then be updated. It is then read back directly, through a time-range query, or after
 * pruning. Each test runs MigrateDatabase before its first save.
 */
using BlinkEase.Detection;
using BlinkEase.Persistence;

namespace BlinkEase.Tests;

public class StorageTests
{
    public StorageTests()
    {
        // xUnit builds a new instance for each test, so each test gets its own new temporary
        // directory as the persistence data path.
        SessionPersistenceMethods.AppDataPath = Directory.CreateTempSubdirectory("blinkease-").FullName;
    }

    /// <summary>
    /// Id is the start in whole minutes since the Unix epoch, e.g. 1,800,000,000 s gives
    /// 30,000,000. Total and effective durations both equal duration, so no time is untracked.
    /// </summary>
    public static DetectionSession StoredSession(DateTimeOffset start, TimeSpan duration)
    {
        var session = new DetectionSession();
        session.PreloadSummary(new SessionSummary
        {
            Id = (int)(start.ToUnixTimeSeconds() / 60),
            StartTime = start, EndTime = start + duration, TotalDuration = duration, EffectiveDuration = duration,
        });
        return session;
    }

    [Fact]
    public async Task ASessionIsSavedFetchedAndUpdatedWithEveryField()
    {
        await SessionPersistenceMethods.MigrateDatabase();
        // Integer divide-then-multiply by 60 rounds now down to the minute, e.g. 1,800,000,059 s
        // to 1,800,000,000 s, so the start carries no seconds or sub-second ticks.
        var start = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60 * 60);
        var session = StoredSession(start, TimeSpan.FromMinutes(3));
        await session.SaveToDatabase();

        var summary = session.Summary;
        summary.EndTime = start.AddMinutes(5);
        summary.TotalDuration = TimeSpan.FromMinutes(5);
        summary.EffectiveDuration = TimeSpan.FromMinutes(4);
        summary.UntrackedDuration = TimeSpan.FromMinutes(1);
        summary.AverageBlinksPerMinute = 12;
        summary.EyeRestDuration = TimeSpan.FromMilliseconds(1234);
        summary.BreakDuration = TimeSpan.FromSeconds(42);
        summary.BreaksCount = 2;
        summary.BlinksCount = 9;
        summary.BlinksByType = new() { [BlinkType.TYPICAL] = 7, [BlinkType.PARTIAL] = 2 };
        summary.BlinksByMinute = new() { [0] = 4, [3] = 5 };
        // Every field, both dictionaries included, now differs from the first save, so the fetch
        // below only matches if the update rewrote each one.
        await session.UpdateInDatabase();

        var fetched = await session.FetchSummary();

        Assert.NotNull(fetched);
        Assert.Equal(
            (summary.Id, summary.StartTime, summary.EndTime, summary.TotalDuration, summary.EffectiveDuration, summary.UntrackedDuration),
            (fetched.Id, fetched.StartTime, fetched.EndTime, fetched.TotalDuration, fetched.EffectiveDuration, fetched.UntrackedDuration));
        Assert.Equal(
            (summary.AverageBlinksPerMinute, summary.EyeRestDuration, summary.BreakDuration, summary.BreaksCount, summary.BlinksCount),
            (fetched.AverageBlinksPerMinute, fetched.EyeRestDuration, fetched.BreakDuration, fetched.BreaksCount, fetched.BlinksCount));
        Assert.Equal(summary.BlinksByType, fetched.BlinksByType);
        Assert.Equal(summary.BlinksByMinute, fetched.BlinksByMinute);
    }

    [Fact]
    public async Task FetchingARangeLeavesOutSessionsCrossingItsBounds()
    {
        await SessionPersistenceMethods.MigrateDatabase();
        var from = new DateTimeOffset(2026, 11, 1, 0, 0, 0, TimeSpan.Zero);
        // The query covers one UTC day. This session lies inside it, and the next two each cross
        // one bound by five minutes. The zero-length session inside the range is also left out, as
        // the single result shows.
        await StoredSession(from.AddHours(1), TimeSpan.FromMinutes(10)).SaveToDatabase();
        await StoredSession(from.AddMinutes(-5), TimeSpan.FromMinutes(10)).SaveToDatabase();
        await StoredSession(from.AddHours(23).AddMinutes(55), TimeSpan.FromMinutes(10)).SaveToDatabase();
        await StoredSession(from.AddHours(2), TimeSpan.Zero).SaveToDatabase();

        var summaries = await SessionPersistenceMethods.FetchSessionSummaries(from, from.AddDays(1));

        Assert.Equal(from.AddHours(1), Assert.Single(summaries).StartTime);
    }

    [Fact]
    public async Task PruningRemovesOldAndShortSessions()
    {
        await SessionPersistenceMethods.MigrateDatabase();
        var now = DateTimeOffset.UtcNow;
        // Kept: a day old and ten minutes long. Removed: two months and a day old, and one only
        // 999 ms long.
        await StoredSession(now.AddDays(-1), TimeSpan.FromMinutes(10)).SaveToDatabase();
        await StoredSession(now.AddMonths(-2).AddDays(-1), TimeSpan.FromMinutes(10)).SaveToDatabase();
        await StoredSession(now.AddHours(-1), TimeSpan.FromMilliseconds(999)).SaveToDatabase();

        await SessionPersistenceMethods.PruneSessionSummaries();

        var left = await SessionPersistenceMethods.FetchSessionSummaries(now.AddYears(-1), now);
        // Start times are compared in milliseconds, so the sub-millisecond ticks of UtcNow need
        // not survive storage.
        Assert.Equal(now.AddDays(-1).ToUnixTimeMilliseconds(), Assert.Single(left).StartTime.ToUnixTimeMilliseconds());
    }
}
