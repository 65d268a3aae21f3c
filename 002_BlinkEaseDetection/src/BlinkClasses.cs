/*
 * Data types for blink detection: timestamped eye-state readings, classified blinks, breaks and
 * per-session statistics. SessionSummary's + operator merges two summaries into one covering both
 * spans, combining durations and blink counts and recomputing derived values instead of adding
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlinkEase.Detection
{
    public class SessionSummary
    {
        /// <summary>
        /// In a merged summary, this is the merged start time in whole minutes since the Unix
        /// epoch.
        /// </summary>
        public int Id { get; set; }
        public ushort AverageBlinksPerMinute { get; set; } = 0; //per 1 min
        public uint BreaksCount { get; set; } = 0;
        public uint BlinksCount { get; set; } = 0;

        public DateTimeOffset StartTime { get; set; } = DateTimeOffset.MinValue;
        public DateTimeOffset EndTime { get; set; } = DateTimeOffset.MinValue;

        public TimeSpan TotalDuration { get; set; } = TimeSpan.Zero;
        public TimeSpan EffectiveDuration { get; set; } = TimeSpan.Zero;
        public TimeSpan UntrackedDuration { get; set; } = TimeSpan.Zero;

        public Dictionary<BlinkType, int> BlinksByType { get; set; } = [];
        /// <summary>
        /// Keys are minute offsets from StartTime; merging shifts them onto the merged start before
        /// summing.
        /// </summary>
        public Dictionary<uint, int> BlinksByMinute { get; set; } = [];
        
        public TimeSpan EyeRestDuration { get; set; } = TimeSpan.Zero;
        public TimeSpan BreakDuration { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// Merges two session summaries into a single combined summary.
        /// </summary>
        /// <param name="a">First session summary</param>
        /// <param name="b">Second session summary</param>
        /// <returns>Combined summary for both sessions</returns>
        public static SessionSummary operator +(SessionSummary a, SessionSummary b)
        {
            var startTime = a.StartTime < b.StartTime ? a.StartTime : b.StartTime;
            var endTime = a.EndTime > b.EndTime ? a.EndTime : b.EndTime;

            var totalDuration = endTime > startTime ? (endTime - startTime) : TimeSpan.FromMilliseconds(0);
            
            // Untracked time is both summaries' own untracked time plus the gap between the
            // session that starts first and the other one. With a 10:00-10:30 and b 11:00-11:20
            // the gap is 30 minutes; overlapping sessions give a negative gap.
            var gapUntrackedDuration = a.UntrackedDuration + b.UntrackedDuration + (a.StartTime < b.StartTime
                ? (b.StartTime - a.EndTime)
                : (a.StartTime - b.EndTime));

            // In that example, 80 total minutes minus 30 untracked leaves 50 effective. A
            // non-positive untracked sum leaves effective time equal to total time.
            var effectiveDuration = gapUntrackedDuration > TimeSpan.FromMilliseconds(0)
                ? totalDuration - gapUntrackedDuration
                : totalDuration;
            
            // Each key k becomes the minutes from the merged start to the session's start plus k,
            // truncated. A session starting 10 minutes later maps key 3 to 13, and counts landing
            // on the same key are summed.
            var blinksByMinute = new[] { a, b }
                .SelectMany(ss => new Dictionary<uint, int>(
                    ss.BlinksByMinute.Select(kvp =>
                        new KeyValuePair<uint, int>(
                            (uint)(ss.StartTime.AddMinutes(kvp.Key) - startTime).TotalMinutes, kvp.Value))))
                .GroupBy(kvp => kvp.Key)
                .ToDictionary((g) => g.Key,
                    (g) => g.Sum(gt => gt.Value));
            
            var blinksByType = a.BlinksByType.Concat(b.BlinksByType)
                .GroupBy(kvp => kvp.Key)
                .ToDictionary((g) => g.Key,
                    (g) => g.Sum(gt => gt.Value));
            
            var breakDuration = a.BreakDuration + b.BreakDuration;
            // The blink total comes from the merged per-type counts, not from the two BlinksCount
            // values.
            var totalBlinks = (uint)blinksByType.Select(kvp => kvp.Value).Sum();
            // The rate divides blinks by effective time minus breaks: 480 blinks over 50 effective
            // minutes with 10 minutes of breaks gives 480 / 40 = 12, truncated to ushort. No
            // remaining time gives zero.
            return new SessionSummary()
            {
                Id = (int)(startTime.ToUnixTimeSeconds()/60),
                StartTime = startTime,
                EndTime = endTime > startTime ? endTime : startTime,
                TotalDuration = totalDuration,
                EffectiveDuration = effectiveDuration,
                UntrackedDuration = gapUntrackedDuration > TimeSpan.FromMilliseconds(0) 
                    ? gapUntrackedDuration
                    : TimeSpan.FromMilliseconds(0),
                BlinksByType = blinksByType,
                BlinksByMinute = blinksByMinute,
                AverageBlinksPerMinute = (effectiveDuration - breakDuration).TotalMinutes > 0 
                    ? (ushort)(totalBlinks / (effectiveDuration - breakDuration).TotalMinutes)
                    : (ushort)0,
                EyeRestDuration = a.EyeRestDuration + b.EyeRestDuration,
                BreakDuration = breakDuration,
                BreaksCount = a.BreaksCount + b.BreaksCount,
                BlinksCount = totalBlinks,
            };
        }
    }

    public struct Break
    {
        public TimeSpan Duration;
        public DateTimeOffset StartTime;
        public DateTimeOffset EndTime;
    }
    
    public enum BlinkType
    {
        BRIEF,
        TYPICAL,
        DELAYED,
        PROLONGED,
        MICROSLEEP,
        PARTIAL,
    }

    public struct Blink
    {
        public TimeSpan Duration;
        public DateTimeOffset StartTime;
        public DateTimeOffset EndTime;
        public BlinkType Type;
    }

    public enum EyesStateType
    {
        CLOSED,
        OPEN,
        INVALID
    }

    public struct EyesState {
        public DateTimeOffset Timestamp;
        public float Confidence;
        public EyesStateType Type;
    }
}
