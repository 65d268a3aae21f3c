using System.Collections.Concurrent;
using BlinkEase.App.Core;
using BlinkEase.App.Platforms.Windows;
using BlinkEase.Detection;
using BlinkEase.Persistence;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestCollectionOrderer("BlinkEase.Tests.HostTestsLast", "BlinkEase.Tests")]

namespace BlinkEase.Tests;

/// <summary>
/// The program, started once for all tests (its mutex allows one start a process) through the
/// WinUI host stand-in, with temporary folders, commands fed to its standard input and everything
/// printed to standard output kept.
/// </summary>
public static class AppHost
{
    static readonly BlockingCollection<string> Input = [];
    static readonly StringWriter Output = new();
    static readonly TextWriter Writer = TextWriter.Synchronized(Output);
    static readonly Lazy<string> Launched = new(Launch);

    public static string AppData { get; private set; } = "";
    public static string Camera { get; private set; } = "";
    public static string LaunchScreen => Launched.Value;
    public static string Printed { get { lock (Writer) return Output.ToString(); } }

    static string Launch()
    {
        Camera = NewCamera();
        AppData = NewAppData();
        Environment.SetEnvironmentVariable("BLINKEASE_APPDATA", AppData);
        Console.SetIn(new InputReader());
        Console.SetOut(Writer);
        new Thread(() => Microsoft.UI.Xaml.Application.Start(_ => new BlinkEase.App.WinUI.App())) { IsBackground = true }.Start();
        Assert.True(WaitUntil(() => Printed.Contains("Start Tracking")));
        return Printed;
    }

    public static void Start() => _ = Launched.Value;

    public static void Send(string line) => Input.Add(line);

    public static bool WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>
    /// A new app-data folder for the preferences, the log and the session store.
    /// </summary>
    public static string NewAppData() =>
        UserPreferences.AppDataPath = SessionPersistenceMethods.AppDataPath = Directory.CreateTempSubdirectory("blinkease-").FullName;

    /// <summary>
    /// A new camera folder holding a copy of the sample source, made the camera stand-in's folder.
    /// </summary>
    public static string NewCamera()
    {
        var camera = Directory.CreateTempSubdirectory("blinkease-camera-").FullName;
        var source = Directory.CreateDirectory(Path.Combine(camera, "Sample Camera")).FullName;
        foreach (var frame in Directory.GetFiles(DetectionTests.SampleCamera))
        {
            File.Copy(frame, Path.Combine(source, Path.GetFileName(frame)));
        }
        Environment.SetEnvironmentVariable("BLINKEASE_CAMERA", camera);
        return camera;
    }

    /// <summary>
    /// A detection lifecycle joined as MauiProgram joins it.
    /// </summary>
    public static DetectionLifecycle NewLifecycle(UserPreferences preferences)
    {
        var logger = new AppLogger();
        return new DetectionLifecycle(preferences, new CameraService(logger), new DetectionSession(), new NotificationManagerService(), logger);
    }

    class InputReader : TextReader
    {
        public override string? ReadLine() => Input.Take();
    }
}

/// <summary>
/// The host test quits the program, so it runs after every test that uses the running app.
/// </summary>
public class HostTestsLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
        testCollections.OrderBy(collection => collection.DisplayName.Contains(nameof(HostTests)) ? 1 : 0);
}
