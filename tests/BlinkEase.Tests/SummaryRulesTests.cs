/*
 * Checks three pure rules: turning a list of eye states into breaks and blinks, turning breaks and
 * blinks into a session summary whose minute counts are scaled for break time, and adding two
 * summaries. Every timestamp is an offset from the fixed UTC instant T, so expected values are
 * exact.
 */
using BlinkEase.Detection;

namespace BlinkEase.Tests;

public class SummaryRulesTests
{
    static readonly DateTimeOffset T = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

    static EyesState State(int milliseconds, EyesStateType type) =>
        new() { Timestamp = T.AddMilliseconds(milliseconds), Type = type, Confidence = 1 };

    /// <summary>
    /// The eyes are open at 0, closed at 10 and open again at the given offset, and the blink lasts
    /// from 0 to that offset. The cases straddle bounds, 79/80 for PARTIAL to BRIEF and 399/400 for
    /// TYPICAL to DELAYED, while 700 and 1000 are the shortest PROLONGED and MICROSLEEP cases
    /// shown.
    /// </summary>
    [Theory]
    [InlineData(79, BlinkType.PARTIAL)]
    [InlineData(80, BlinkType.BRIEF)]
    [InlineData(100, BlinkType.TYPICAL)]
    [InlineData(399, BlinkType.TYPICAL)]
    [InlineData(400, BlinkType.DELAYED)]
    [InlineData(700, BlinkType.PROLONGED)]
    [InlineData(1000, BlinkType.MICROSLEEP)]
    public void BlinkTypeFollowsItsDurationBounds(int milliseconds, BlinkType type)
    {
        // Given out of order: the states are sorted by time first.
        var (breaks, blinks) = new[] {
            State(milliseconds, EyesStateType.OPEN), State(0, EyesStateType.OPEN), State(10, EyesStateType.CLOSED),
        }.CountBreaksAndBlinks();

        // Even a 1000 ms closure counts as a blink, not a break.
        Assert.Empty(breaks);
        var blink = Assert.Single(blinks);
        Assert.Equal(type, blink.Type);
        Assert.Equal(TimeSpan.FromMilliseconds(milliseconds), blink.Duration);
    }

    [Fact]
    public void AfterAnInvalidStateTheNextValidStateClosesABreak()
    {
        // The break runs from the last valid state before INVALID (open at 0) to the next valid
        // one (closed at 200). The close at 200 and open at 300 then yield no blink.
        var (breaks, blinks) = new[] {
            State(0, EyesStateType.OPEN), State(100, EyesStateType.INVALID),
            State(200, EyesStateType.CLOSED), State(300, EyesStateType.OPEN),
        }.CountBreaksAndBlinks();

        Assert.Empty(blinks);
        var screenBreak = Assert.Single(breaks);
        Assert.Equal((T, T.AddMilliseconds(200)), (screenBreak.StartTime, screenBreak.EndTime));
    }

    [Fact]
    public void MinuteCountsAreScaledByTheMinutesBreakShare()
    {
        // The break fills the first half of minute 0, so the ten blinks at 31 to 40 s are scaled
        // by 1 / (1 - 0.5) to 20. Minute 1 has no break and keeps its single blink.
        Break[] breaks = [new() { StartTime = T, EndTime = T.AddSeconds(30), Duration = TimeSpan.FromSeconds(30) }];
        Blink[] blinks = Enumerable.Range(0, 10)
            .Select(i => new Blink { StartTime = T.AddSeconds(31 + i), Duration = TimeSpan.FromMilliseconds(200), Type = BlinkType.TYPICAL })
            .Append(new Blink { StartTime = T.AddSeconds(70), Duration = TimeSpan.FromMilliseconds(90), Type = BlinkType.BRIEF })
            .ToArray();

        var summary = (breaks, blinks).ToSessionSummary(T);

        Assert.Equal(new Dictionary<uint, int> { [0] = 20, [1] = 1 }, summary.BlinksByMinute);
        Assert.Equal(new Dictionary<BlinkType, int> { [BlinkType.TYPICAL] = 10, [BlinkType.BRIEF] = 1 }, summary.BlinksByType);
        // Eye rest sums blink durations: 10 × 200 ms + 90 ms = 2090 ms.
        Assert.Equal(TimeSpan.FromMilliseconds(2090), summary.EyeRestDuration);
        Assert.Equal((TimeSpan.FromSeconds(30), 1u), (summary.BreakDuration, summary.BreaksCount));
    }

    [Fact]
    public void ABreakAcrossAMinuteBoundaryScalesBothMinutes()
    {
        // 0:45 to 1:15: a quarter of minute 0 and a quarter of minute 1.
        Break[] breaks = [new() { StartTime = T.AddSeconds(45), EndTime = T.AddSeconds(75), Duration = TimeSpan.FromSeconds(30) }];
        // Three blinks fall in each minute, at 10–30 s and 80–100 s. With a quarter of each minute
        // inside the break, 3 / 0.75 gives 4 per minute.
        Blink[] blinks = [.. new[] { 10, 20, 30, 80, 90, 100 }
            .Select(second => new Blink { StartTime = T.AddSeconds(second), Duration = TimeSpan.FromMilliseconds(200), Type = BlinkType.TYPICAL })];

        var summary = (breaks, blinks).ToSessionSummary(T);

        Assert.Equal(new Dictionary<uint, int> { [0] = 4, [1] = 4 }, summary.BlinksByMinute);
    }

    [Fact]
    public void AddingTwoSessionsSpansBothAndCountsTheGapAsUntracked()
    {
        var a = new SessionSummary
        {
            StartTime = T, EndTime = T.AddMinutes(10), TotalDuration = TimeSpan.FromMinutes(10),
            BlinksByMinute = new() { [0] = 10, [9] = 12 }, BlinksByType = new() { [BlinkType.TYPICAL] = 22 },
            BreakDuration = TimeSpan.FromMinutes(5), BreaksCount = 2, EyeRestDuration = TimeSpan.FromSeconds(4),
        };
        var b = new SessionSummary
        {
            StartTime = T.AddMinutes(20), EndTime = T.AddMinutes(30), TotalDuration = TimeSpan.FromMinutes(10),
            BlinksByMinute = new() { [0] = 8 }, BlinksByType = new() { [BlinkType.TYPICAL] = 5, [BlinkType.BRIEF] = 3 },
            BreaksCount = 1, EyeRestDuration = TimeSpan.FromSeconds(1),
        };

        // Both operand orders must give the same result. It spans the earlier start to the later
        // end, b's minute 0 becomes minute 20 because b starts 20 minutes after a, and counts and
        // durations add up.
        foreach (var sum in new[] { a + b, b + a })
        {
            Assert.Equal((T, T.AddMinutes(30)), (sum.StartTime, sum.EndTime));
            Assert.Equal(TimeSpan.FromMinutes(30), sum.TotalDuration);
            Assert.Equal(TimeSpan.FromMinutes(10), sum.UntrackedDuration);
            Assert.Equal(TimeSpan.FromMinutes(20), sum.EffectiveDuration);
            Assert.Equal(new Dictionary<uint, int> { [0] = 10, [9] = 12, [20] = 8 }, sum.BlinksByMinute);
            Assert.Equal(30u, sum.BlinksCount);
            // 30 blinks over 20 tracked minutes less 5 minutes of breaks.
            Assert.Equal(2, sum.AverageBlinksPerMinute);
            Assert.Equal((3u, TimeSpan.FromSeconds(5)), (sum.BreaksCount, sum.EyeRestDuration));
            // The Id follows the earlier start in whole minutes since the epoch, the same rule
            // StoredSession uses.
            Assert.Equal((int)(T.ToUnixTimeSeconds() / 60), sum.Id);
        }
    }
}
