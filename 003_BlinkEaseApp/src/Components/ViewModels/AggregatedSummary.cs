/*
 * Names the three ranges a report can cover and holds the totals of one range, with counts as
 * numbers and durations and their fractions as text ready to show. As a struct it is copied on
 * each assignment, and its default value has null in every string.
 */
using BlinkEase.Detection;

namespace BlinkEase.App.Components.ViewModels;

public enum ReportsViewType
{
    Daily,
    Weekly,
    Monthly,
}

/// <summary>
/// The totals of the sessions in one reports range, as SessionSummaryAggregatedView shows them.
/// </summary>
public struct AggregatedSummary
{
    public ushort TargetBPM { get; set; }
    public ushort AverageBPM { get; set; }
    public int TotalSessions { get; set; }
    public string TotalDuration { get; set; }
    public string TrackedDuration { get; set; }
    public string EyeRestDuration { get; set; }
    public string BreakDuration { get; set; }
    public uint TotalBlinksCount { get; set; }
    public uint TotalBreaksCount { get; set; }
    public string TrackedDurationFraction { get; set; }
    public string BreakDurationFraction { get; set; }
    public string EyeRestDurationFraction { get; set; }
    public SessionSummary SessionSummary { get; set; }
}
