/*
 * Checks that UserPreferences keep every field through a save and a load, through a load with no
 * file, and through Restore and Merge, comparing all fields as one formatted string.
 */
using BlinkEase.App.Core;

namespace BlinkEase.Tests;

public class PreferencesTests
{
    public PreferencesTests()
    {
        // A new temp folder for each test; its appdata subfolder is not created here, so no
        // preferences file exists until a test saves one.
        UserPreferences.AppDataPath = Path.Combine(Directory.CreateTempSubdirectory("blinkease-").FullName, "appdata");
    }

    static UserPreferences Changed() => new()
    {
        AutoTrackOnStart = true,
        CameraPreferences = new CameraPreferences { PreferedSourceId = "cam-2", PreferedFps = 10, PreferedResolution = (320, 240) },
        EarThreshold = 0.25f,
        TargetMinBpm = 12,
        ReminderInterval = TimeSpan.FromMinutes(5),
        ForceUseCPU = false,
        AutoTrackOnError = false,
    };

    static string Fields(UserPreferences p) =>
        $"{p.AutoTrackOnStart} {p.CameraPreferences.PreferedSourceId} {p.CameraPreferences.PreferedFps} {p.CameraPreferences.PreferedResolution} " +
        $"{p.EarThreshold} {p.TargetMinBpm} {p.ReminderInterval} {p.ForceUseCPU} {p.AutoTrackOnError}";

    [Fact]
    public async Task SavedPreferencesLoadBackWithEveryField()
    {
        await Changed().SaveToFile();

        var loaded = await new UserPreferences().LoadFromFile();

        Assert.Equal(Fields(Changed()), Fields(loaded));
    }

    [Fact]
    public async Task AMissingFileKeepsTheValues()
    {
        // Loading from a missing file leaves the changed values in place instead of resetting
        // them.
        var loaded = await Changed().LoadFromFile();

        Assert.Equal(Fields(Changed()), Fields(loaded));
    }

    [Fact]
    public void RestoreGivesTheDefaultsAndMergeWithNullKeepsTheValues()
    {
        Assert.Equal(Fields(new UserPreferences()), Fields(Changed().Restore()));
        Assert.Equal(Fields(Changed()), Fields(Changed().Merge(null)));
        // Merging a changed copy into defaults takes every field from it.
        Assert.Equal(Fields(Changed()), Fields(new UserPreferences().Merge(Changed())));
    }
}
