/*
 * Lists the last month's sessions grouped by local day, newest day first, and lets one session at
 * a time open in a chart view. FetchSessionSummaries builds one row per session, each carrying its
 * day's totals, while SetActiveChartView toggles ActiveChartViewModel by session id and its setter
 * announces the properties derived from it. Both work on the rows built by the last fetch.
 */
using BlinkEase.Detection;
using CommunityToolkit.Mvvm.ComponentModel;
using BlinkEase.Persistence;
using BlinkEase.App.Core;

namespace BlinkEase.App.Components.ViewModels;

/// <summary>
/// One list row; ShowInfo is true only for the first row of each day.
/// </summary>
public struct SessionSummaryViewModelWithInfo
{
    public string Date { get; set; }
    public string Info { get; set; }
    public bool ShowInfo { get; set; }
    public SessionSummaryViewModel Data { get; set; }
    public System.Windows.Input.ICommand OnTappedCommand { get; set; }
}

public partial class SessionSummaryListViewModel : ObservableObject
{
    private readonly UserPreferences _userPreferences;

    public SessionSummaryListViewModel(UserPreferences preferences)
    {
        _userPreferences = preferences;
        SessionSummaryViewModels = [];
    }

    [ObservableProperty]
    public partial SessionSummaryViewModelWithInfo[] SessionSummaryViewModels { get; set; }

    bool _isFetching;
    public bool IsFetching
    {
        get => _isFetching;
        set => SetProperty(ref _isFetching, value);
    }

    SessionSummaryWithChartsViewModel? _activeChartsView;
    public SessionSummaryWithChartsViewModel? ActiveChartViewModel
    {
        get => _activeChartsView;
        set
        {
            // Dependents are announced only when the chart view model actually changes.
            if (SetProperty(ref _activeChartsView, value))
            {
                OnPropertyChanged(nameof(ShowCharts));
                OnPropertyChanged(nameof(ActiveChartDate));
            }
        }
    }

    public bool ShowCharts => ActiveChartViewModel is not null;

    public string ActiveChartDate => ActiveChartViewModel?.SessionSummary?.StartTime.LocalDateTime.ToString("D") ?? "";

    public ButtonViewModel RefreshButtonViewModel => new()
    {
        ButtonText = "Refresh",
        IconName = "sync",
        OnTapped = new Microsoft.Maui.Controls.Command(async () => await FetchSessionSummaries()),
    };

    public ButtonViewModel BackFromChartsButtonViewModel => new()
    {
        ButtonText = "Back to List",
        IconName = "arrow-left",
        OnTapped = new Microsoft.Maui.Controls.Command(() => SetActiveChartView(ActiveChartViewModel?.SessionId ?? "")),
    };

    public void SetActiveChartView(string sessionId)
    {
        // Selecting the open session again closes the chart; the Back button relies on this by
        // passing the open session's id.
        if (ActiveChartViewModel?.SessionId == sessionId)
        {
            ActiveChartViewModel = null;
            return;
        }

        // On this struct array FirstOrDefault yields a default row when no id matches, and its
        // null Data leaves the chart closed.
        var viewModel = SessionSummaryViewModels.FirstOrDefault(vm => vm.Data.SessionId == sessionId).Data;

        ActiveChartViewModel = viewModel is null
            ? null
            : new SessionSummaryWithChartsViewModel(_userPreferences) { SessionSummary = viewModel.SessionSummary };
    }

    public async Task FetchSessionSummaries()
    {
        try
        {
            this.IsFetching = true;
            var now = DateTimeOffset.Now;
            var oneMonthAgo = now.AddMonths(-1);
            var summaries = await SessionPersistenceMethods.FetchSessionSummaries(oneMonthAgo, now);

            // Sorting before grouping puts days newest first, since GroupBy keeps first-appearance
            // order; within a day rows are then re-sorted by SessionId. Groups are never empty, so
            // the unseeded Aggregate always has input.
            SessionSummaryViewModels = summaries
                .OrderByDescending(summary => summary.StartTime)
                .Select(summary => new SessionSummaryViewModel(_userPreferences) { SessionSummary = summary })
                .GroupBy(vm => vm.SessionSummary.StartTime.LocalDateTime.Date)
                .SelectMany(vms =>
                {
                    var summaryViewModels = vms.OrderBy(vm => vm.SessionId).ToArray();
                    var aggregatedSummary = summaryViewModels.Select(vm => vm.SessionSummary).Aggregate((a, b) => a + b);

                    // Info is built for every row but only the first shows it; its times come from
                    // the day's summed summary in short t format.
                    return summaryViewModels.Select((vm, index) => new SessionSummaryViewModelWithInfo
                    {
                        ShowInfo = index == 0,
                        Date = vm.SessionSummary.StartTime.LocalDateTime.ToLongDateString(),
                        Info = $"{summaryViewModels.Length} Sessions | {aggregatedSummary.AverageBlinksPerMinute} BPM | {aggregatedSummary.StartTime.LocalDateTime:t} - {aggregatedSummary.EndTime.LocalDateTime:t}",
                        Data = vm,
                        OnTappedCommand = new Microsoft.Maui.Controls.Command(() => SetActiveChartView(vm.SessionId))
                    });
                })
                .ToArray();
        }
        finally
        {
            // Cleared even if the fetch throws, which leaves the previous rows in place.
            this.IsFetching = false;
        }
    }
}
