/*
 * Totals the last month's session summaries for a chosen daily, weekly or monthly window and
 * exposes them as bindable text, a color and buttons. FetchSessionSummaries loads the summaries
 * into a shared array once; later changes of view type or window index only re-filter that array
 * through OnSelectedDateRangeOptionChanged, which rebuilds CurrentAggregatedSummary, and through
 * it the chart view model, then announces the computed properties. Window options are recomputed
 * from the clock on every read, with index 0 always the newest.
 */
using BlinkEase.Detection;
using CommunityToolkit.Mvvm.ComponentModel;
using BlinkEase.Persistence;
using BlinkEase.App.Core;

namespace BlinkEase.App.Components.ViewModels
{
    public partial class SessionSummaryAggregatedViewModel : ObservableObject
    {
        private readonly UserPreferences _userPreferences;

        private SessionSummary[] _allSessionSummaries;

        public SessionSummaryAggregatedViewModel(UserPreferences preferences)
        {
            _userPreferences = preferences;
            _allSessionSummaries = [];

            this.AggregatedSummaryChartViewModel = new SessionSummaryWithChartsViewModel(preferences);
        }

        public int SessionSummaryCount => _allSessionSummaries.Length;

        [ObservableProperty]
        public partial bool IsFetching { get; set; }

        public SessionSummaryWithChartsViewModel AggregatedSummaryChartViewModel { get; set; }

        /// <summary>
        /// Rebuilt on every read so the Primary variant tracks SelectedViewType; tapping assigns
        /// the type, which runs OnSelectedViewTypeChanged only when it differs from the current
        /// one.
        /// </summary>
        public ButtonViewModel[] ViewTypeButtonViewModels =>
            new[] {
                ReportsViewType.Daily,
                ReportsViewType.Weekly,
                ReportsViewType.Monthly,
            }
            .Select(viewType => new ButtonViewModel
            {
                ButtonText = viewType.ToString(),
                Variant = SelectedViewType == viewType ? ButtonVariant.Primary : ButtonVariant.Outlined,
                Borderless = true,
                OnTapped = new Microsoft.Maui.Controls.Command(() => SelectedViewType = viewType),
            })
            .ToArray();

        partial void OnCurrentAggregatedSummaryChanged(AggregatedSummary value)
        {
            // AggregatedSummaryChartViewModel is a plain auto-property, so it is replaced here and
            // its change is announced by hand.
            this.AggregatedSummaryChartViewModel = new SessionSummaryWithChartsViewModel(_userPreferences)
            {
                SessionSummary = value.SessionSummary
            };
            OnPropertyChanged(nameof(this.AggregatedSummaryChartViewModel));
        }

        [ObservableProperty]
        public partial AggregatedSummary CurrentAggregatedSummary { get; set; }

        partial void OnSelectedViewTypeChanged(ReportsViewType value)
        {
            // Resets to the newest window before the new type's options are indexed; a daily index
            // such as 20 would be out of range for the much shorter weekly list.
            OnSelectedDateRangeOptionChanged(0);
            OnPropertyChanged(nameof(ViewTypeButtonViewModels));
        }

        [ObservableProperty]
        public partial ReportsViewType SelectedViewType { get; set; }

        /// <summary>
        /// Picks Destructive when the average is below the preferred minimum, otherwise Accent,
        /// read from the running application's resources.
        /// </summary>
        public Microsoft.Maui.Graphics.Color BPMIndicatorColor =>
          (Microsoft.Maui.Graphics.Color)Microsoft.Maui.Controls.Application.Current!.Resources[
            CurrentAggregatedSummary.AverageBPM < _userPreferences.TargetMinBpm ? "Destructive" : "Accent"
          ];

        public static Dictionary<ReportsViewType, (DateTimeOffset start, DateTimeOffset end)[]> DateRangeOptions
        {
            get
            {
                var now = DateTimeOffset.Now;
                // Windows end at 23:59:59 today in the local offset, and the month bound goes one
                // extra day back. Example for 15 June: Monthly spans 14 May 23:59:59 to 15 June
                // 23:59:59; Weekly ends on 15, 8 and 1 June and 25 and 18 May (five entries, since
                // 11 May is not after 14 May); Daily has 32 entries from 15 June back to 15 May.
                var currentDayEnd = new DateTimeOffset(now.Year, now.Month, now.Day, 23, 59, 59, now.Offset);
                var oneMonthAgo = currentDayEnd.AddMonths(-1).AddDays(-1);

                var weeklyRangeOptions = new List<(DateTimeOffset start, DateTimeOffset end)>();
                // Newest window first, at index 0; consecutive weeks share an endpoint, and the
                // start-inclusive, end-exclusive filter counts each session once.
                for (var date = currentDayEnd; date > oneMonthAgo; date -= TimeSpan.FromDays(7))
                {
                    weeklyRangeOptions.Add((
                        start: date.AddDays(-7),
                        end: date
                    ));
                }

                var dailyRangeOptions = new List<(DateTimeOffset start, DateTimeOffset end)>();
                for (var date = currentDayEnd; date > oneMonthAgo; date -= TimeSpan.FromDays(1))
                {
                    dailyRangeOptions.Add((
                        start: date.AddDays(-1),
                        end: date
                    ));
                }

                return new()
                {
                    { ReportsViewType.Monthly, [(oneMonthAgo, currentDayEnd)] },
                    { ReportsViewType.Weekly, weeklyRangeOptions.ToArray() },
                    { ReportsViewType.Daily, dailyRangeOptions.ToArray() },
                };

            }
        }

        /// <summary>
        /// Runs as the generated hook and as a direct call with 0. When called directly while
        /// another index is selected, the assignment re-enters this method once through the
        /// generated setter; the inner run sees no change and stops there.
        /// </summary>
        partial void OnSelectedDateRangeOptionChanged(int value)
        {
            SelectedDateRangeOption = value;

            var summaries = _allSessionSummaries.Where(summary =>
            {
                return summary.StartTime >= SelectedDateRange.start
                && summary.StartTime < SelectedDateRange.end;
            });

            // Aggregate without a seed throws on an empty sequence, so an empty window falls back
            // to a default summary.
            var totalSummary = summaries.Any() ? summaries.Aggregate((a, b) => a + b) : new();

            var aggregatedTotalDurationMinutes = totalSummary.TotalDuration.TotalMinutes;
            var aggregatedEffectiveDurationMinutes = totalSummary.EffectiveDuration.TotalMinutes;
            var aggregatedBreakDurationMinutes = totalSummary.BreakDuration.TotalMinutes;
            var aggregatedWorkDurationMinutes = aggregatedEffectiveDurationMinutes - aggregatedBreakDurationMinutes;
            var aggregatedEyeRestDurationMinutes = totalSummary.EyeRestDuration.TotalMinutes;

            // Each fraction shows 0% when its denominator is zero. Example: total 120, tracked 90,
            // break 15 and eye rest 15 minutes give work 75 and show 75%, 17% and 20%. Durations
            // round to whole seconds in c format, so 90.5 minutes shows 01:30:30.
            CurrentAggregatedSummary = new()
            {
                TargetBPM = _userPreferences.TargetMinBpm,
                AverageBPM = totalSummary.AverageBlinksPerMinute,
                TotalSessions = summaries.Count(),
                TotalDuration = $"{TimeSpan.FromSeconds(Math.Round(aggregatedTotalDurationMinutes * 60)):c}",
                TrackedDuration = $"{TimeSpan.FromSeconds(Math.Round(aggregatedEffectiveDurationMinutes * 60)):c}",
                EyeRestDuration = $"{TimeSpan.FromSeconds(Math.Round(aggregatedEyeRestDurationMinutes * 60)):c}",
                BreakDuration = $"{TimeSpan.FromSeconds(Math.Round(aggregatedBreakDurationMinutes * 60)):c}",
                TotalBlinksCount = totalSummary.BlinksCount,
                TotalBreaksCount = totalSummary.BreaksCount,
                TrackedDurationFraction = $"{100 * (aggregatedTotalDurationMinutes > 0 ? aggregatedEffectiveDurationMinutes / aggregatedTotalDurationMinutes : 0):F0}%",
                BreakDurationFraction = $"{100 * (aggregatedEffectiveDurationMinutes > 0 ? aggregatedBreakDurationMinutes / aggregatedEffectiveDurationMinutes : 0):F0}%",
                EyeRestDurationFraction = $"{100 * (aggregatedWorkDurationMinutes > 0 ? aggregatedEyeRestDurationMinutes / aggregatedWorkDurationMinutes : 0):F0}%",
                SessionSummary = totalSummary,
            };

            // Computed properties refresh only when announced; the arrow buttons need this to
            // update their Disabled state.
            OnPropertyChanged(nameof(SelectedDateRangeDisplayText));
            OnPropertyChanged(nameof(PreviousDateRangeButtonViewModel));
            OnPropertyChanged(nameof(NextDateRangeButtonViewModel));
            OnPropertyChanged(nameof(BPMIndicatorColor));
        }

        [ObservableProperty]
        public partial int SelectedDateRangeOption { get; set; }

        /// <summary>
        /// Throws if the index is outside the current type's options.
        /// </summary>
        public (DateTimeOffset start, DateTimeOffset end) SelectedDateRange => DateRangeOptions[SelectedViewType][SelectedDateRangeOption];

        public string SelectedDateRangeDisplayText =>
            SelectedViewType == ReportsViewType.Daily
            ? $"{SelectedDateRange.end.LocalDateTime:D}"
            : $"{SelectedDateRange.start.LocalDateTime:d MMMM, yyyy} - {SelectedDateRange.end.LocalDateTime:d MMMM, yyyy}";

        public ButtonViewModel RefreshButtonViewModel => new()
        {
            ButtonText = "Refresh",
            IconName = "sync",
            OnTapped = new Microsoft.Maui.Controls.Command(async () => await FetchSessionSummaries()),
        };

        /// <summary>
        /// Higher indexes are older windows, so Previous increments and is disabled at the oldest
        /// one.
        /// </summary>
        public ButtonViewModel PreviousDateRangeButtonViewModel => new()
        {
            IconName = "chevron-left",
            OnTapped = new Microsoft.Maui.Controls.Command(() =>
            {
                if (SelectedDateRangeOption < DateRangeOptions[SelectedViewType].Length - 1)
                {
                    SelectedDateRangeOption++;
                }
            }),
            Disabled = SelectedDateRangeOption == DateRangeOptions[SelectedViewType].Length - 1,
        };

        public ButtonViewModel NextDateRangeButtonViewModel => new()
        {
            IconName = "chevron-right",
            OnTapped = new Microsoft.Maui.Controls.Command(() =>
            {
                if (SelectedDateRangeOption > 0)
                {
                    SelectedDateRangeOption--;
                }
            }),
            Disabled = SelectedDateRangeOption == 0,
        };

        public async Task FetchSessionSummaries()
        {
            try
            {
                this.IsFetching = true;
                var now = DateTimeOffset.Now;
                var currentDayEnd = new DateTimeOffset(now.Year, now.Month, now.Day, 23, 59, 59, now.Offset);
                // With the extra day added below, the fetch bound matches the oldest start in
                // DateRangeOptions, so every window draws on fetched data.
                var oneMonthAgo = currentDayEnd.AddMonths(-1);
                _allSessionSummaries = await SessionPersistenceMethods
                    .FetchSessionSummaries(oneMonthAgo.AddDays(-1), currentDayEnd);
                OnSelectedDateRangeOptionChanged(0);
            }
            finally
            {
                // Cleared even when the fetch throws; the exception still reaches the caller.
                this.IsFetching = false;
            }
        }
    }
}
