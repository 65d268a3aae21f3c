/*
 * Holds the main page's state. It passes the detection lifecycle's frame and streaming events to
 * the video drawable and the tracking button, builds the four navigation buttons and the theme
 * toggle, and keeps the highlighted tab in step with ActiveTab. The constructor only subscribes
 * and builds objects. Initialize must be called afterwards to set the button state and theme once
 * and, when the preference asks for it, to start streaming.
 */
using BlinkEase.App.Components.Charts;
using BlinkEase.App.Components.ViewModels;
using BlinkEase.App.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace BlinkEase.App;

public partial class MainPageViewModel : ObservableObject
{
    private readonly DetectionLifecycle _detectionLifecycle;

    /// <summary>
    /// Read once from preferences in the constructor, so later changes to AutoTrackOnStart do not
    /// affect this instance's Initialize.
    /// </summary>
    private bool _autoTrackOnStart;
    private readonly Lock _lock = new();
    /// <summary>
    /// Guarded by _lock so that Initialize's work runs at most once, even when it is called again
    /// or from two threads.
    /// </summary>
    private bool _isInitialized;

    [ObservableProperty]
    private NavigationTab activeTab;

    [ObservableProperty]
    private bool streaming;

    /// <summary>
    /// These labels also act as keys: OnActiveTabChanged finds a tab's button by comparing
    /// ButtonText with this text, so a button whose text differs from its entry here is never
    /// highlighted.
    /// </summary>
    static readonly Dictionary<NavigationTab, string> TabNames = new()
    {
        { NavigationTab.Home, "Live Session" },
        { NavigationTab.Reports, "Analytics" },
        { NavigationTab.History, "All Sessions" },
        { NavigationTab.Settings, "Settings" },
    };

    public ButtonViewModel[] NavigationButtons { get; set; }
    public SessionSummaryWithChartsViewModel CurrentSessionSummaryViewModel { get; set; }
    public SessionSummaryListViewModel SessionSummariesVewModel { get; set; }
    public SessionSummaryAggregatedViewModel SessionSummaryAggregatedViewModel { get; set; }
    public UserPreferencesViewModel UserPreferencesViewModel { get; set; }

    [ObservableProperty]
    private VideoDrawable videoDrawable;

    public ButtonViewModel TrackingControlButton { get; set; } = new()
    {
        Borderless = true,
    };
    public ButtonViewModel ThemeToggleButton { get; set; } = new();

    public static string TodaysDate => DateTime.Now.ToLongDateString();

    public MainPageViewModel(DetectionLifecycle detectionLifecycle, UserPreferences preferences, ICameraService cameraService, IAppLogger logger)
    {
        this.CurrentSessionSummaryViewModel = new(preferences);
        this.SessionSummariesVewModel = new(preferences);
        this.SessionSummaryAggregatedViewModel = new(preferences);
        this.UserPreferencesViewModel = new(preferences, cameraService);
        this.VideoDrawable = new(logger);

        this._autoTrackOnStart = preferences.AutoTrackOnStart;

        _detectionLifecycle = detectionLifecycle;
        // Each incoming frame replaces the displayed image and refreshes the tracking button and
        // the session summary; VideoDrawable itself posts the image swap to the main thread.
        _detectionLifecycle.OnAddingFrames += frame =>
        {
            this.VideoDrawable.UpdateImage(frame.Bytes);
            this.UpdateTrackingState();
        };

        _detectionLifecycle.OnStartStreamingFrames += () => { Streaming = true; UpdateTrackingState(); };
        _detectionLifecycle.OnStopStreamingFrames += () => { Streaming = false; UpdateTrackingState(); };

        // The tap only asks the lifecycle to toggle, on a pool thread; Streaming and the button
        // text change later, through the start and stop events above.
        this.TrackingControlButton.OnTapped = new Command(async _ =>
        {
            await Task.Run(this._detectionLifecycle.StartOrStopStreamingFrames);
        });

        this.ThemeToggleButton.OnTapped = new Command(ToggleTheme);

        NavigationButtons = [
            new() {
                ButtonText = TabNames[NavigationTab.Home],
                IconName = "circle-play",
                Variant = ButtonVariant.Accent,
                Borderless = true,
                OnTapped = new Command(_ => ActiveTab = NavigationTab.Home),
            },
            new() {
                ButtonText = TabNames[NavigationTab.Reports],
                IconName = "chart-simple",
                Borderless = true,
                OnTapped = new Command(_ => ActiveTab = NavigationTab.Reports),
            },
            new() {
                ButtonText = TabNames[NavigationTab.History],
                IconName = "clock",
                Borderless = true,
                OnTapped = new Command(_ => ActiveTab = NavigationTab.History),
            },
            new() {
                ButtonText = TabNames[NavigationTab.Settings],
                IconName = "gear",
                Borderless = true,
                OnTapped = new Command(_ => ActiveTab = NavigationTab.Settings),
            }
        ];

        // The Home button is already Accent from its initializer, so its highlight is right even
        // if this assignment leaves ActiveTab unchanged and raises no change callback.
        ActiveTab = NavigationTab.Home;
    }

    public void Initialize()
    {
        lock (_lock)
        {
            if (_isInitialized) return;

            this.UpdateTrackingState();

            // With neither a user theme nor a system theme, ToggleTheme picks Light, since only a
            // current Light flips to Dark.
            if (CurrentTheme == AppTheme.Unspecified)
            {
                ToggleTheme();
            }

            UpdateThemeIcon();

            if (_autoTrackOnStart)
            {
                // The returned task is not awaited, so startup is not held up, and any failure in
                // it is not seen here.
                Task.Run(async () => await _detectionLifecycle.StartStreamingFrames());
            }

            _isInitialized = true;
        }
    }

    void UpdateTrackingState()
    {
        this.TrackingControlButton.IconName = this.Streaming ? "stop" : "play";
        this.TrackingControlButton.ButtonText = this.Streaming ? "Stop Tracking" : "Start Tracking";
        this.TrackingControlButton.Variant = this.Streaming ? ButtonVariant.Danger : ButtonVariant.Accent;
        this.CurrentSessionSummaryViewModel.SessionSummary = _detectionLifecycle.CurrentSessionSummary;
    }

    /// <summary>
    /// A user-chosen theme wins; otherwise the system's requested theme is used, or Unspecified
    /// when there is no current Application.
    /// </summary>
    static AppTheme CurrentTheme => Application.Current?.UserAppTheme is AppTheme userTheme and not AppTheme.Unspecified
        ? userTheme
        : Application.Current?.RequestedTheme ?? AppTheme.Unspecified;

    private void ToggleTheme()
    {
        var newTheme = CurrentTheme == AppTheme.Light ? AppTheme.Dark : AppTheme.Light;
        Application.Current.UserAppTheme = newTheme;
        UpdateThemeIcon();
    }

    private void UpdateThemeIcon()
    {
        ThemeToggleButton.IconName = CurrentTheme == AppTheme.Light ? "moon" : "sun";
    }

    partial void OnActiveTabChanged(NavigationTab oldValue, NavigationTab newValue)
    {
        if (oldValue == newValue) return;

        var activeTabName = TabNames[newValue];
        foreach (var navButton in this.NavigationButtons)
        {
            // The button whose text matches the new tab's label becomes Accent, and all the others
            // are reset to Default.
            if (navButton.ButtonText == activeTabName)
            {
                navButton.Variant = ButtonVariant.Accent;
            }
            else
            {
                navButton.Variant = ButtonVariant.Default;
            }
        }
    }
}
