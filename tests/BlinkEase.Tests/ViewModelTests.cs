/*
 * Drives the app's view models as the UI would and checks what they show. It covers the main
 * page's tabs, tracking button and theme, the analytics page's aggregated ranges and paging, the
 * session list's day grouping and chart toggle, and one session's chart series. Each test starts
 * the app host with new app data and a migrated database, then stores summaries with Store for the
 * view models to fetch.
 */
using BlinkEase.App;
using BlinkEase.App.Components.ViewModels;
using BlinkEase.App.Core;
using BlinkEase.App.Platforms.Windows;
using BlinkEase.Detection;
using BlinkEase.Persistence;

namespace BlinkEase.Tests;

public class ViewModelTests
{
    public ViewModelTests()
    {
        AppHost.Start();
        AppHost.NewAppData();
        // Constructors cannot await, so the migration is waited on synchronously before any test
        // body runs.
        SessionPersistenceMethods.MigrateDatabase().Wait();
    }

    /// <summary>
    /// The average uses integer division over minutes less break minutes, e.g. 120 blinks over 10
    /// minutes with 2 of break gives 120 / 8 = 15, so breakMinutes must stay below minutes. Eye
    /// rest is 24 s for every stored session, and any break counts as one.
    /// </summary>
    static async Task Store(DateTimeOffset start, int minutes, int blinks, int breakMinutes = 0)
    {
        var session = StorageTests.StoredSession(start, TimeSpan.FromMinutes(minutes));
        session.Summary.BlinksByType = new() { [BlinkType.TYPICAL] = blinks };
        session.Summary.BlinksCount = (uint)blinks;
        session.Summary.AverageBlinksPerMinute = (ushort)(blinks / (minutes - breakMinutes));
        session.Summary.BreakDuration = TimeSpan.FromMinutes(breakMinutes);
        session.Summary.BreaksCount = breakMinutes > 0 ? 1u : 0;
        session.Summary.EyeRestDuration = TimeSpan.FromSeconds(24);
        await session.SaveToDatabase();
    }

    [Fact]
    public void MainPageTabsTrackingButtonAndThemeFollowTheirEvents()
    {
        var preferences = new UserPreferences();
        var logger = new AppLogger();
        var lifecycle = AppHost.NewLifecycle(preferences);
        var viewModel = new MainPageViewModel(lifecycle, preferences, new CameraService(logger), logger);

        // Index 3 is the Settings tab; after the tap, only its button is Accent.
        viewModel.NavigationButtons[3].OnTapped!.Execute(null);
        Assert.Equal(NavigationTab.Settings, viewModel.ActiveTab);
        Assert.Equal([ButtonVariant.Default, ButtonVariant.Default, ButtonVariant.Default, ButtonVariant.Accent], viewModel.NavigationButtons.Select(button => button.Variant));

        lifecycle.OnStartStreamingFrames();
        Assert.Equal(("Stop Tracking", "stop", ButtonVariant.Danger), (viewModel.TrackingControlButton.ButtonText, viewModel.TrackingControlButton.IconName, viewModel.TrackingControlButton.Variant));
        lifecycle.OnStopStreamingFrames();
        Assert.Equal(("Start Tracking", "play", ButtonVariant.Accent), (viewModel.TrackingControlButton.ButtonText, viewModel.TrackingControlButton.IconName, viewModel.TrackingControlButton.Variant));

        var theme = Application.Current!.UserAppTheme;
        viewModel.ThemeToggleButton.OnTapped!.Execute(null);
        // From Light the toggle goes to Dark with the sun icon, and from any other theme it goes
        // to Light with the moon icon. A second tap returns to the starting theme.
        var toggled = theme == AppTheme.Light ? (AppTheme.Dark, "sun") : (AppTheme.Light, "moon");
        Assert.Equal(toggled, (Application.Current.UserAppTheme, viewModel.ThemeToggleButton.IconName));
        viewModel.ThemeToggleButton.OnTapped!.Execute(null);
        Assert.Equal(theme, Application.Current.UserAppTheme);
    }

    [Fact]
    public void WithNoUserThemeTheStartKeepsTheSystemsDarkTheme()
    {
        var preferences = new UserPreferences();
        var logger = new AppLogger();
        var viewModel = new MainPageViewModel(AppHost.NewLifecycle(preferences), preferences, new CameraService(logger), logger);
        var app = Application.Current!;
        var userTheme = app.UserAppTheme;
        // The system's theme, as the platform reports it to the app.
        var systemTheme = typeof(Application).GetProperty(nameof(Application.PlatformAppTheme))!;
        app.UserAppTheme = AppTheme.Unspecified;
        // The system theme is set through reflection. The finally block restores both themes
        // because Application.Current is the same object across tests.
        systemTheme.SetValue(app, AppTheme.Dark);
        try
        {
            viewModel.Initialize();

            // With no user choice, Initialize leaves the user theme unset, the effective theme
            // follows the system's Dark, and the icon matches the Dark case of the toggle test.
            Assert.Equal((AppTheme.Unspecified, AppTheme.Dark, "sun"), (app.UserAppTheme, app.RequestedTheme, viewModel.ThemeToggleButton.IconName));
        }
        finally
        {
            systemTheme.SetValue(app, AppTheme.Unspecified);
            app.UserAppTheme = userTheme;
        }
    }

    [Fact]
    public async Task AnalyticsAggregateTheRangesAndPageThroughThem()
    {
        var today = DateTimeOffset.Now.Date;
        // Today's session starts at 00:10 local time and the other is two days back, so each daily
        // range holds at most one of them.
        await Store(new DateTimeOffset(today.AddMinutes(10)), 10, 120, breakMinutes: 2);
        await Store(new DateTimeOffset(today.AddDays(-2).AddMinutes(10)), 10, 80);
        var viewModel = new SessionSummaryAggregatedViewModel(new UserPreferences());

        await viewModel.FetchSessionSummaries();

        var daily = viewModel.CurrentAggregatedSummary;
        Assert.Equal((1, 120u, 1u, (ushort)15), (daily.TotalSessions, daily.TotalBlinksCount, daily.TotalBreaksCount, daily.AverageBPM));
        Assert.Equal(("00:10:00", "00:02:00", "00:00:24"), (daily.TrackedDuration, daily.BreakDuration, daily.EyeRestDuration));
        // Tracked time is 10 of 10 minutes and breaks are 2 of 10. Eye rest, though, is taken over
        // the 8 minutes left after breaks: 24 s of 480 s is 5%.
        Assert.Equal(("100%", "20%", "5%"), (daily.TrackedDurationFraction, daily.BreakDurationFraction, daily.EyeRestDurationFraction));
        Assert.True(viewModel.NextDateRangeButtonViewModel.Disabled);

        viewModel.PreviousDateRangeButtonViewModel.OnTapped!.Execute(null);
        viewModel.PreviousDateRangeButtonViewModel.OnTapped!.Execute(null);
        Assert.Equal((1, 80u), (viewModel.CurrentAggregatedSummary.TotalSessions, viewModel.CurrentAggregatedSummary.TotalBlinksCount));
        // Option 0 is the newest range and higher indexes go back in time. Stepping back stops at
        // the last option, and one step forward lowers the index by one.
        while (!viewModel.PreviousDateRangeButtonViewModel.Disabled)
        {
            viewModel.PreviousDateRangeButtonViewModel.OnTapped!.Execute(null);
        }
        Assert.Equal(SessionSummaryAggregatedViewModel.DateRangeOptions[ReportsViewType.Daily].Length - 1, viewModel.SelectedDateRangeOption);
        viewModel.NextDateRangeButtonViewModel.OnTapped!.Execute(null);
        Assert.Equal(SessionSummaryAggregatedViewModel.DateRangeOptions[ReportsViewType.Daily].Length - 2, viewModel.SelectedDateRangeOption);

        foreach (var viewType in new[] { ReportsViewType.Weekly, ReportsViewType.Monthly })
        {
            // Switching the view type resets the range to option 0, which counts both sessions,
            // and marks the tapped button Primary.
            viewModel.ViewTypeButtonViewModels[(int)viewType].OnTapped!.Execute(null);
            Assert.Equal((0, 2, 200u), (viewModel.SelectedDateRangeOption, viewModel.CurrentAggregatedSummary.TotalSessions, viewModel.CurrentAggregatedSummary.TotalBlinksCount));
            Assert.Equal(ButtonVariant.Primary, viewModel.ViewTypeButtonViewModels[(int)viewType].Variant);
        }
    }

    [Fact]
    public async Task SessionListGroupsRowsByDayAndShowsATappedSessionsCharts()
    {
        var yesterday = new DateTimeOffset(DateTimeOffset.Now.Date.AddDays(-1).AddHours(9));
        var earlier = new DateTimeOffset(DateTimeOffset.Now.Date.AddDays(-3).AddHours(10));
        await Store(earlier, 10, 100);
        await Store(earlier.AddHours(1), 10, 200);
        await Store(yesterday, 10, 150);
        var viewModel = new SessionSummaryListViewModel(new UserPreferences());

        await viewModel.FetchSessionSummaries();

        var rows = viewModel.SessionSummaryViewModels;
        // Days run newest first, while sessions within a day run oldest first.
        Assert.Equal([yesterday, earlier, earlier.AddHours(1)], rows.Select(row => row.Data.SessionSummary!.StartTime));
        // Only the first row of each day carries that day's info.
        Assert.Equal([true, true, false], rows.Select(row => row.ShowInfo));
        // Both 300 blinks over 20 minutes and the mean of 10 and 20 BPM give 15 for the earlier
        // day.
        Assert.StartsWith("2 Sessions | 15 BPM | ", rows[1].Info);
        Assert.Equal(yesterday.LocalDateTime.ToLongDateString(), rows[0].Date);

        // Tapping a row opens its charts and tapping it again closes them. The back button closes
        // charts opened from another row.
        rows[1].OnTappedCommand.Execute(null);
        Assert.True(viewModel.ShowCharts);
        Assert.Equal(rows[1].Data.SessionId, viewModel.ActiveChartViewModel!.SessionId);
        rows[1].OnTappedCommand.Execute(null);
        Assert.False(viewModel.ShowCharts);
        rows[2].OnTappedCommand.Execute(null);
        viewModel.BackFromChartsButtonViewModel.OnTapped!.Execute(null);
        Assert.False(viewModel.ShowCharts);
    }

    [Fact]
    public void ChartSeriesComeFromTheSummarysMinutesAndTypes()
    {
        var start = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
        var viewModel = new SessionSummaryWithChartsViewModel(new UserPreferences())
        {
            SessionSummary = new SessionSummary
            {
                StartTime = start,
                BlinksByMinute = new() { [2] = 9, [0] = 12 },
                BlinksByType = new() { [BlinkType.BRIEF] = 5, [BlinkType.TYPICAL] = 15 },
            },
        };

        // Minutes come out sorted although given as 2 then 0. Each point sits at the start plus
        // its minute in local time and carries that minute's count. Type shares are 5 and 15 of 20
        // blinks, which is 25% and 75%.
        Assert.Equal([(start.LocalDateTime, 12), (start.AddMinutes(2).LocalDateTime, 9)],
            viewModel.BlinksByTimeSeries.Select(point => (point.Timestamp, point.AverageBPM)));
        Assert.Equal([(BlinkType.BRIEF, 5, "25%"), (BlinkType.TYPICAL, 15, "75%")],
            viewModel.BlinksByTypeSeries.Select(point => (point.Type, point.BlinksCount, point.Percentage)));
    }
}
