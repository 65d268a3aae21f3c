/*
 * Builds the MAUI app. It points the persistence and preference stores at the app data folder,
 * installs process-wide exception logging, exits if another instance already holds the named
 * mutex, and then registers fonts and services. Preferences load on a pool thread while migration
 * and pruning follow them in the background, and the build waits only for the preference load.
 */
using BlinkEase.App.Core;
using BlinkEase.Detection;
using BlinkEase.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using Syncfusion.Maui.Toolkit.Hosting;
using CommunityToolkit.Maui;
using BlinkEase.App.Platforms.Windows;

namespace BlinkEase.App;

public static class MauiProgram
{
    /// <summary>
    /// Kept in a static field so the mutex stays referenced, and so held, for as long as the app
    /// runs.
    /// </summary>
    static Mutex? _mutex;

    public static MauiApp CreateMauiApp()
    {
        var appDataDirectory = FileSystem.AppDataDirectory;

        // Set before any store is used, so both stores read and write files under the same folder.
        SessionPersistenceMethods.AppDataPath = appDataDirectory;
        UserPreferences.AppDataPath = appDataDirectory;

        var logger = new AppLogger();

        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
        {
            var exception = new Exception("Unhandled Exception Occurred", args.ExceptionObject as Exception);
            logger.Error(exception, "Unhandled exception occurred.");
        };

        // Subscribe to the TaskScheduler.UnobservedTaskException event
        TaskScheduler.UnobservedTaskException += (sender, args) =>
        {
            logger.Error(args.Exception, "Unobserved task exception occurred.");
            args.SetObserved(); // Prevent the process from crashing
        };

        // The out flag is true only when this call created the mutex; false means another process
        // created it first, so this instance exits.
        _mutex = new Mutex(true, "App", out var mutexNotOwned);

        if (!mutexNotOwned)
        {
            logger.Warning("One instance of the app is already running. Exiting the application...");
            Environment.Exit(1);
        }
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureSyncfusionToolkit()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("FontAwesomeBrands.otf", "FaBrands");
                fonts.AddFont("FontAwesomeSolid.otf", "FaSolid");
                fonts.AddFont("FontAwesomeRegular.otf", "FaRegular");
            });

        var preferences = new UserPreferences();

        builder.Services.AddSingleton(preferences);
        builder.Services.AddSingleton<IAppLogger>(logger);
        builder.Services.AddSingleton<DetectionSession>();
        builder.Services.AddSingleton<MainPageViewModel>();
        builder.Services.AddSingleton<ICameraService, CameraService>();
        // Transient: each resolution gets a new instance, unlike the singletons around it.
        builder.Services.AddTransient<INotificationManagerService, NotificationManagerService>();
        builder.Services.AddSingleton<DetectionLifecycle>();

        // Loading runs off the startup path; migration must finish before pruning touches the
        // session store. Any failure is only logged.
        var preferencesLoad = Task.Run(preferences.LoadFromFile);
        _ = Task.Run(async () =>
        {
            try
            {
                await preferencesLoad;
                await SessionPersistenceMethods.MigrateDatabase();
                await SessionPersistenceMethods.PruneSessionSummaries();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error occurred in background jobs");
            }
        });

        // MainPageViewModel reads AutoTrackOnStart when it is built, so the app waits for the
        // preferences (a failed load is logged above).
        ((IAsyncResult)preferencesLoad).AsyncWaitHandle.WaitOne();
        return builder.Build();
    }
}
