using BlinkEase.App.Components;
using BlinkEase.App.Components.ViewModels;
using BlinkEase.App.Core;
using BlinkEase.App.Platforms.Windows;
using Microsoft.Maui.Dispatching;

namespace BlinkEase.Tests;

public class SettingsTests
{
    readonly UserPreferences _preferences = new();
    readonly UserPreferencesViewModel _viewModel;

    public SettingsTests()
    {
        AppHost.Start();
        AppHost.NewAppData();
        // A subfolder counts as a source even with no image, so the view lists two, in name order:
        // Desk Camera, then Sample Camera.
        Directory.CreateDirectory(Path.Combine(AppHost.NewCamera(), "Desk Camera"));
        _viewModel = new UserPreferencesViewModel(_preferences, new CameraService(new AppLogger()));
    }

    /// <summary>
    /// Shows the Settings view on the UI thread and chooses the options with these texts.
    /// </summary>
    Task Choose(params string[] texts) => Dispatcher.GetForCurrentThread()!.DispatchAsync(async () =>
    {
        var view = new UserPreferencesView { BindingContext = _viewModel };
        await _viewModel.LoadCameraSourcesAsync();
        var controls = view.GetVisualTreeDescendants().OfType<VisualElement>().ToList();
        foreach (var text in texts)
        {
            // A text naming a radio button checks it; any other must name exactly one check box,
            // which is toggled, not set, so Restart tracking after an error ends False below.
            var radio = controls.OfType<RadioButton>().FirstOrDefault(radio => (string)radio.Content == text);
            if (radio is not null)
            {
                radio.IsChecked = true;
                continue;
            }
            var checkBox = controls.OfType<CheckBox>().Single(box => ((PickerOption<ushort>)box.BindingContext).Text == text);
            checkBox.IsChecked = !checkBox.IsChecked;
        }
    });

    static string Fields(UserPreferences p) =>
        $"{p.CameraPreferences.PreferedSourceId} {p.CameraPreferences.PreferedFps} {p.TargetMinBpm} {p.ReminderInterval} " +
        $"{p.EarThreshold} {p.ForceUseCPU} {p.AutoTrackOnStart} {p.AutoTrackOnError}";

    [Fact]
    public async Task ChosenOptionsAreSavedToTheRunningPreferencesAndTheirFile()
    {
        await Choose("Desk Camera", "10 fps", "12 BPM", "30 minutes", "0.25",
            "Use hardware acceleration", "Start tracking on launch", "Restart tracking after an error");
        Assert.False(_viewModel.SaveButton.Disabled);

        _viewModel.SaveButton.OnTapped!.Execute(null);

        // In the order of Fields: the source id, which is the folder name, then fps, target BPM,
        // reminder interval, threshold, ForceUseCPU and the two auto-track flags.
        const string saved = "Desk Camera 10 12 00:30:00 0.25 False True False";
        // The button turning disabled again is taken as the end of the save.
        Assert.True(AppHost.WaitUntil(() => _viewModel.SaveButton.Disabled));
        Assert.Equal(saved, Fields(_preferences));
        Assert.Equal(saved, Fields(await new UserPreferences().LoadFromFile()));
    }

    [Fact]
    public async Task RestoreDefaultsResetsTheEditedCopyAndCamerasComeFromTheCameraService()
    {
        await Choose("10 fps", "0.3", "Start tracking on launch");

        _viewModel.RestoreDefaultsButton.OnTapped!.Execute(null);

        Assert.Equal(Fields(new UserPreferences()), Fields(_viewModel.TemporaryPreferences));
        Assert.Equal([false, false, true, false], _viewModel.FpsOptions.Select(option => option.IsSelected));
        // Restore only changed the edited copy; the running preferences still hold the defaults,
        // as nothing was saved.
        Assert.Equal(Fields(new UserPreferences()), Fields(_preferences));
        Assert.Equal(["Desk Camera", "Sample Camera"], _viewModel.CameraSourceOptions.Select(option => option.Text));
    }
}
