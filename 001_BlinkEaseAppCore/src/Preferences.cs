/*
 * Holds the user's tracking settings with defaults, and saves or loads them as JSON in
 * preferences.json under the static AppDataPath. Loading reads the file and merges it into an
 * existing instance. Restore puts every setting back to the same values as the property
 * initializers.
 */
using System.Text.Json;

namespace BlinkEase.App.Core
{
    public struct CameraPreferences
    {
        public string PreferedSourceId { get; set; }
        public (uint Width, uint Height) PreferedResolution { get; set; }
        public float PreferedFps { get; set; }
    }

    public struct SourceDetails
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string? Description { get; set; }
    }

    public class UserPreferences
    {
        /// <summary>
        /// Shared by the logger and the preference file path. It has no default and must be set
        /// before either is used.
        /// </summary>
        public static string AppDataPath { get; set; }
        public bool AutoTrackOnStart { get; set; }
        /// <summary>
        /// The defaults are an empty source id, 20 fps and 640 by 640; Restore writes the same
        /// values.
        /// </summary>
        public CameraPreferences CameraPreferences { get; set; } = new CameraPreferences
        {
            PreferedSourceId = "",
            PreferedFps = 20,
            PreferedResolution = (640, 640),
        };
        public float EarThreshold { get; set; } = 0.2f;
        public ushort TargetMinBpm { get; set; } = 15;
        public TimeSpan ReminderInterval { get; set; } = TimeSpan.FromMinutes(20);
        public bool ForceUseCPU { get; set; } = true;
        public bool AutoTrackOnError { get; set; } = true;

    }

    public static class PreferencesExtensionMethods
    {
        /// <summary>
        /// Mutates and returns the same instance, so calls can be chained.
        /// </summary>
        public static UserPreferences Restore(this UserPreferences preferences)
        {
            preferences.CameraPreferences = new CameraPreferences
            {
                PreferedFps = 20f,
                PreferedResolution = (640, 640),
                PreferedSourceId = "",
            };
            preferences.EarThreshold = 0.2f;
            preferences.TargetMinBpm = 15;
            preferences.ReminderInterval = TimeSpan.FromMinutes(20);
            preferences.ForceUseCPU = true;
            preferences.AutoTrackOnStart = false;
            preferences.AutoTrackOnError = true;
            return preferences;
        }

        /// <summary>
        /// Each other?.X ?? current falls back only when other itself is null, because every
        /// setting but the source id is a value type. A non-null other therefore replaces all
        /// settings, even ones it never set, while a null PreferedSourceId keeps the current id.
        /// </summary>
        public static UserPreferences Merge(this UserPreferences preferences, UserPreferences? other)
        {
            preferences.CameraPreferences = new CameraPreferences
            {
                PreferedFps = other?.CameraPreferences.PreferedFps ?? preferences.CameraPreferences.PreferedFps,
                PreferedResolution = other?.CameraPreferences.PreferedResolution ?? preferences.CameraPreferences.PreferedResolution,
                PreferedSourceId = other?.CameraPreferences.PreferedSourceId ?? preferences.CameraPreferences.PreferedSourceId,
            };
            preferences.EarThreshold = other?.EarThreshold ?? preferences.EarThreshold;
            preferences.TargetMinBpm = other?.TargetMinBpm ?? preferences.TargetMinBpm;
            preferences.ReminderInterval = other?.ReminderInterval ?? preferences.ReminderInterval;
            preferences.ForceUseCPU = other?.ForceUseCPU ?? preferences.ForceUseCPU;
            preferences.AutoTrackOnError = other?.AutoTrackOnError ?? preferences.AutoTrackOnError;
            preferences.AutoTrackOnStart = other?.AutoTrackOnStart ?? preferences.AutoTrackOnStart;
            return preferences;
        }

        /// <summary>
        /// Fields are included so the PreferedResolution tuple, whose Width and Height are
        /// ValueTuple fields, is written and read back.
        /// </summary>
        private static readonly JsonSerializerOptions _serializerOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
        };

        /// <summary>
        /// Creates the app data folder on every read if it is missing, so the first save works on a
        /// fresh install.
        /// </summary>
        private static string PreferenceFilePath
        {
            get
            {
                if (!Directory.Exists(UserPreferences.AppDataPath))
                {
                    Directory.CreateDirectory(UserPreferences.AppDataPath);
                }
                return Path.Combine(UserPreferences.AppDataPath, "preferences.json");
            }
        }

        public static async Task SaveToFile(this UserPreferences preferences)
        {
            var jsonString = JsonSerializer.Serialize(preferences, _serializerOptions);
            await File.WriteAllTextAsync(PreferenceFilePath, jsonString);
        }

        public static async Task<UserPreferences> LoadFromFile(this UserPreferences preferences)
        {
            // A missing file leaves the instance unchanged. A file holding JSON null deserializes
            // to null, which Merge also treats as no change.
            if (!File.Exists(PreferenceFilePath))
            {
                return preferences;
            }
            var jsonString = await File.ReadAllTextAsync(PreferenceFilePath);
            var loadedPreferences = JsonSerializer.Deserialize<UserPreferences>(jsonString, _serializerOptions);
            return preferences.Merge(loadedPreferences);
        }
    }
}
