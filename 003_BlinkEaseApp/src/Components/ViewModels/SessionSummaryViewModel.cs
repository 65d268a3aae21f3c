/*
 * Turns one session summary into display values for the summary view, and in the derived class
 * into the series of two charts. Every displayed property is computed when read, from the current
 * summary and the shared preferences. Raising one change for all properties when the summary is
 * replaced therefore refreshes the whole view. With no summary, each value reads as empty text or
 * zero. The derived class adds a fixed palette and rebuilds both series on every read.
 */
using BlinkEase.App.Components.Charts;
using BlinkEase.App.Core;
using BlinkEase.Detection;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BlinkEase.App.Components.ViewModels;

/// <summary>
/// One session summary as SessionSummaryView shows it; every shown value is read from the summary,
/// so assigning a new summary refreshes them all.
/// </summary>
public partial class SessionSummaryViewModel : ObservableObject
{
    protected readonly UserPreferences _userPreferences;

    public SessionSummaryViewModel(UserPreferences preferences)
    {
        _userPreferences = preferences;
    }

    [ObservableProperty]
    public partial SessionSummary? SessionSummary { get; set; }

    partial void OnSessionSummaryChanged(SessionSummary? value)
    {
        // An empty name tells the bindings that every property changed.
        OnPropertyChanged(string.Empty);
    }

    public string SessionId => SessionSummary?.Id.ToString() ?? "";

    public string StartTime => SessionSummary is null ? "" : $"{SessionSummary.StartTime.LocalDateTime:MMM d, hh:mm tt}";

    public string EndTime => SessionSummary is null ? "" : $"{SessionSummary.EndTime.LocalDateTime:MMM d, hh:mm tt}";

    public string Duration => FormatDuration(SessionSummary?.TotalDuration);

    public ushort AverageBlinksPerMinute => SessionSummary?.AverageBlinksPerMinute ?? 0;

    /// <summary>
    /// Looks the color up in the running app's resources on each read, which needs
    /// Application.Current and the key present there. An average below the target picks
    /// Destructive, anything else picks Accent: 12 BPM against a target of 15 gives Destructive,
    /// and 15 gives Accent.
    /// </summary>
    public Microsoft.Maui.Graphics.Color BPMIndicatorColor =>
        (Microsoft.Maui.Graphics.Color)Microsoft.Maui.Controls.Application.Current!.Resources[
            AverageBlinksPerMinute < _userPreferences.TargetMinBpm ? "Destructive" : "Accent"
        ];

    public ushort TargetBPM => _userPreferences.TargetMinBpm;

    public string EyeRestDuration => FormatDuration(SessionSummary?.EyeRestDuration);

    public uint BlinksCount => SessionSummary?.BlinksCount ?? 0;

    public string BreakDuration => FormatDuration(SessionSummary?.BreakDuration);

    public uint BreaksCount => SessionSummary?.BreaksCount ?? 0;

    /// <summary>
    /// Rounds to whole seconds before the c format, so 83.6 s shows as 00:01:24 with no fraction;
    /// halves round to even, and a null duration shows 00:00:00.
    /// </summary>
    static string FormatDuration(TimeSpan? duration) =>
        $"{TimeSpan.FromSeconds(Math.Round((duration ?? TimeSpan.Zero).TotalSeconds)):c}";
}

/// <summary>
/// A session summary with the series of its two charts: blinks per minute and blinks by type.
/// </summary>
public partial class SessionSummaryWithChartsViewModel(UserPreferences preferences) : SessionSummaryViewModel(preferences)
{
    /// <summary>
    /// Built once and shared by every instance: six brushes, in the order listed.
    /// </summary>
    public static List<Microsoft.Maui.Controls.Brush> DoughnutChartColors { get; } =
        new[] { "#16A34A", "#2563EB", "#F59E0B", "#BE123C", "#7C3AED", "#6B7280" }
            .Select(color => (Microsoft.Maui.Controls.Brush)new Microsoft.Maui.Controls.SolidColorBrush(Microsoft.Maui.Graphics.Color.FromArgb(color)))
            .ToList();

    public double ColumnWidth => 0.8;

    /// <summary>
    /// Each key is read as minutes after the session start, so key 3 of a session that began at
    /// 10:00 becomes a column at 10:03 local time. Columns follow key order, and with no summary
    /// the series is empty.
    /// </summary>
    public BlinksByTimePoint[] BlinksByTimeSeries => SessionSummary is not { } summary ? [] :
        summary.BlinksByMinute
            .OrderBy(kvp => kvp.Key)
            .Select(kvp =>
            {
                var timestamp = summary.StartTime.AddMinutes(kvp.Key).LocalDateTime;
                return new BlinksByTimePoint
                {
                    Timestamp = timestamp,
                    AverageBPM = kvp.Value,
                    Info = $"{timestamp:MMM d, hh:mm tt}: {kvp.Value} BPM",
                };
            })
            .ToArray();

    public BlinksByTypePoint[] BlinksByTypeSeries
    {
        get
        {
            // With no summary this is an empty dictionary, so the total is 0 and no points are
            // made.
            var blinksByType = SessionSummary?.BlinksByType ?? [];
            var total = blinksByType.Values.Sum();
            // Types with no blinks are dropped, but the total counts every type, so percentages
            // are of all blinks: counts 6 and 2 give 75% and 25%. F0 rounds, so labels need not
            // add up to 100. When every count is zero, the filter leaves nothing and the zero
            // total is never divided by.
            return blinksByType
                .Where(kvp => kvp.Value > 0)
                .OrderBy(kvp => kvp.Key)
                .Select(kvp => new BlinksByTypePoint
                {
                    Type = kvp.Key,
                    BlinksCount = kvp.Value,
                    Percentage = $"{100.0 * kvp.Value / total:F0}%",
                })
                .ToArray();
        }
    }
}
