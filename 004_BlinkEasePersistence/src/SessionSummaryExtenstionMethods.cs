/*
 * Converts session summaries to and from database rows. Instants become Unix milliseconds and
 * durations become whole milliseconds. The blink-by-type and blink-by-minute dictionaries are
 * stored as JSON text. Reading a row back reverses each step, so a round trip keeps values only to
 * millisecond precision, and the offset becomes zero.
 */
using System.Text.Json;
using BlinkEase.Detection;

namespace BlinkEase.Persistence;

public static class SessionSummaryExtenstionMethods
{
    /// <summary>
    /// Called by the persistence methods before every insert or update.
    /// </summary>
    internal static PersistentSessionSummary ToPersistentSummary(this SessionSummary sessionSummary)
    {
        return new PersistentSessionSummary
        {
            Id = sessionSummary.Id,
            StartTime = sessionSummary.StartTime.ToUnixTimeMilliseconds(),
            EndTime = sessionSummary.EndTime.ToUnixTimeMilliseconds(),
            TotalDuration = (long)sessionSummary.TotalDuration.TotalMilliseconds,
            EffectiveDuration = (long)sessionSummary.EffectiveDuration.TotalMilliseconds,
            UntrackedDuration = (long)sessionSummary.UntrackedDuration.TotalMilliseconds,
            BlinksByType = JsonSerializer.Serialize(sessionSummary.BlinksByType),
            BlinksByMinute = JsonSerializer.Serialize(sessionSummary.BlinksByMinute),
            AverageBlinksPerMinute = sessionSummary.AverageBlinksPerMinute,
            EyeRestDuration = (long)sessionSummary.EyeRestDuration.TotalMilliseconds,
            BreakDuration = (long)sessionSummary.BreakDuration.TotalMilliseconds,
            BreaksCount = sessionSummary.BreaksCount,
            BlinksCount = sessionSummary.BlinksCount
        };
    }

    internal static SessionSummary ToSessionSummary(this PersistentSessionSummary sessionSummary)
    {
        // StartTime and EndTime come back with a zero offset, whatever offset they had when saved.
        return new SessionSummary
        {
            Id = sessionSummary.Id,
            StartTime = DateTimeOffset.FromUnixTimeMilliseconds(sessionSummary.StartTime),
            EndTime = DateTimeOffset.FromUnixTimeMilliseconds(sessionSummary.EndTime),
            TotalDuration = TimeSpan.FromMilliseconds(sessionSummary.TotalDuration),
            EffectiveDuration = TimeSpan.FromMilliseconds(sessionSummary.EffectiveDuration),
            UntrackedDuration = TimeSpan.FromMilliseconds(sessionSummary.UntrackedDuration),
            BlinksByType = JsonSerializer.Deserialize<Dictionary<BlinkType, int>>(sessionSummary.BlinksByType) ?? [],
            BlinksByMinute = JsonSerializer.Deserialize<Dictionary<uint, int>>(sessionSummary.BlinksByMinute) ?? [],
            AverageBlinksPerMinute = sessionSummary.AverageBlinksPerMinute,
            EyeRestDuration = TimeSpan.FromMilliseconds(sessionSummary.EyeRestDuration),
            BreakDuration = TimeSpan.FromMilliseconds(sessionSummary.BreakDuration),
            BreaksCount = sessionSummary.BreaksCount,
            BlinksCount = sessionSummary.BlinksCount
        };
    }
}
