/*
 * Backs the settings screen with an edited copy of the preferences and lists of picker options,
 * one list for each setting, plus one list for the three on/off behaviours. Each change to the
 * copy has to be followed by TriggerPreferenceChange, or the option marks and the Save button go
 * stale. LoadCameraSourcesAsync fills the camera list and restarts the copy from the preferences
 * in force, dropping unsaved edits. Saving merges the copy into the shared instance, writes it and
 * rechecks.
 */
using System.Text.Json;
using BlinkEase.App.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BlinkEase.App.Components.ViewModels;

/// <summary>
/// One choice of a setting: its value, the text shown for it and whether it is the current choice.
/// </summary>
public partial class PickerOption<T>(T value, string text) : ObservableObject
{
    public T Value { get; } = value;
    public string Text { get; } = text;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}

/// <summary>
/// The Settings tab: edits a copy of the preferences; Save applies the copy to the running
/// preferences and writes them to preferences.json.
/// </summary>
public partial class UserPreferencesViewModel : ObservableObject
{
    /// <summary>
    /// IncludeFields makes the comparison cover public fields as well as properties, so an edit
    /// held in a field still counts as a change.
    /// </summary>
    private static readonly JsonSerializerOptions _comparisonOptions = new() { IncludeFields = true };

    private readonly UserPreferences _preferences;
    private readonly ICameraService _cameraService;

    public UserPreferencesViewModel(UserPreferences preferences, ICameraService cameraService)
    {
        _preferences = preferences;
        _cameraService = cameraService;
        // The copy starts as a new instance merged with the preferences in force; the pickers edit
        // this copy.
        TemporaryPreferences = new UserPreferences().Merge(preferences);

        // Save starts disabled, and the call at the end of the constructor then sets its real
        // state.
        SaveButton = new()
        {
            ButtonText = "Save",
            IconName = "floppy-disk",
            Variant = ButtonVariant.Primary,
            Disabled = true,
            OnTapped = new Microsoft.Maui.Controls.Command(async () => await SavePreferences()),
        };
        RestoreDefaultsButton = new()
        {
            ButtonText = "Restore Defaults",
            IconName = "rotate-left",
            Variant = ButtonVariant.Outlined,
            OnTapped = new Microsoft.Maui.Controls.Command(() =>
            {
                // Changes only the copy. The recheck that follows updates the marks and enables
                // Save when the result differs from the preferences in force.
                TemporaryPreferences.Restore();
                TriggerPreferenceChange();
            }),
        };
        // Must come after both buttons exist, since it sets SaveButton.Disabled. The option arrays
        // are already filled by their initializers, but the camera list stays empty until
        // LoadCameraSourcesAsync runs.
        TriggerPreferenceChange();
    }

    public UserPreferences TemporaryPreferences { get; private set; }

    [ObservableProperty]
    public partial PickerOption<string>[] CameraSourceOptions { get; set; } = [];

    public PickerOption<float>[] FpsOptions { get; } =
        [.. new[] { 10f, 15f, 20f, 30f }.Select(fps => new PickerOption<float>(fps, $"{fps} fps"))];

    public PickerOption<ushort>[] MinBpmOptions { get; } =
        [.. new ushort[] { 10, 12, 15, 18, 20 }.Select(bpm => new PickerOption<ushort>(bpm, $"{bpm} BPM"))];

    public PickerOption<int>[] ReminderIntervalOptions { get; } =
        [.. new[] { 10, 20, 30, 60 }.Select(minutes => new PickerOption<int>(minutes, $"{minutes} minutes"))];

    public PickerOption<float>[] EarThresholdOptions { get; } =
        [.. new[] { 0.15f, 0.2f, 0.25f, 0.3f }.Select(threshold => new PickerOption<float>(threshold, $"{threshold}"))];

    public PickerOption<ushort>[] BehaviourOptions { get; } =
    [
        new(0, "Use hardware acceleration"),
        new(1, "Start tracking on launch"),
        new(2, "Restart tracking after an error"),
    ];

    public ButtonViewModel SaveButton { get; }

    public ButtonViewModel RestoreDefaultsButton { get; }

    /// <summary>
    /// Marks the options that match the edited copy; Save is enabled while the copy differs from
    /// the preferences in force.
    /// </summary>
    public void TriggerPreferenceChange()
    {
        // Option lists are fixed, so a value outside them (say 25 fps, or a camera id that is not
        // listed) leaves no option of that list marked.
        var edited = TemporaryPreferences;
        foreach (var option in CameraSourceOptions) option.IsSelected = option.Value == edited.CameraPreferences.PreferedSourceId;
        foreach (var option in FpsOptions) option.IsSelected = option.Value == edited.CameraPreferences.PreferedFps;
        foreach (var option in MinBpmOptions) option.IsSelected = option.Value == edited.TargetMinBpm;
        // Compared through TotalMinutes, a double: 20 minutes gives 20.0 and marks the 20 option,
        // while 20.5 minutes marks none.
        foreach (var option in ReminderIntervalOptions) option.IsSelected = option.Value == edited.ReminderInterval.TotalMinutes;
        foreach (var option in EarThresholdOptions) option.IsSelected = option.Value == edited.EarThreshold;
        // The behaviour options are found by position, not by Value. The first shows as selected
        // when the CPU is not forced.
        BehaviourOptions[0].IsSelected = !edited.ForceUseCPU;
        BehaviourOptions[1].IsSelected = edited.AutoTrackOnStart;
        BehaviourOptions[2].IsSelected = edited.AutoTrackOnError;

        // Compares the whole serialized copy with the preferences in force. Save is disabled
        // exactly when both serialize alike, which includes an edit made and then undone.
        SaveButton.Disabled = JsonSerializer.Serialize(edited, _comparisonOptions) == JsonSerializer.Serialize(_preferences, _comparisonOptions);
    }

    /// <summary>
    /// Lists the camera sources and starts the edited copy from the preferences in force.
    /// </summary>
    public async Task LoadCameraSourcesAsync()
    {
        var sources = await _cameraService.ListSources();
        // New option objects each time, unmarked until the recheck below.
        CameraSourceOptions = [.. sources.Select(source => new PickerOption<string>(source.Id, source.Name))];
        // Restarting the copy here drops any unsaved edits each time the sources are loaded.
        TemporaryPreferences = new UserPreferences().Merge(_preferences);
        TriggerPreferenceChange();
    }

    private async Task SavePreferences()
    {
        // The copy is merged into the shared instance itself, then written, then rechecked, so the
        // marks and Save reflect the merged values.
        _preferences.Merge(TemporaryPreferences);
        await _preferences.SaveToFile();
        TriggerPreferenceChange();
    }
}
