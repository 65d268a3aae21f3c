/*
 * Drives the whole program through the console screen that AppHost launched. It checks the first
 * screen and that a log was written, then opens Live Session and starts tracking until the latest
 * screen shows a video frame and a nonzero blink count, then stops and quits.
 */
using BlinkEase.App.Core;
using BlinkEase.Persistence;

namespace BlinkEase.Tests;

public class HostTests
{
    [Fact]
    public void TheProgramStartsTracksAndQuitsFromItsConsoleScreen()
    {
        var screen = AppHost.LaunchScreen;
        Assert.Contains("BlinkEase 1.0.0 [play Start Tracking] [moon]", screen);
        Assert.Contains("[circle-play Live Session] [chart-simple Analytics] [clock All Sessions] [gear Settings]", screen);
        Assert.Contains(DateTime.Now.ToLongDateString(), screen);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(AppHost.AppData, "logs")));

        // Other tests point the statics and the camera elsewhere; give the program its own back.
        UserPreferences.AppDataPath = SessionPersistenceMethods.AppDataPath = AppHost.AppData;
        Environment.SetEnvironmentVariable("BLINKEASE_CAMERA", AppHost.Camera);
        AppHost.Send("tap Live Session");
        AppHost.Send("tap Start Tracking");
        Assert.True(AppHost.WaitUntil(() =>
        {
            AppHost.Send("");
            Thread.Sleep(500);
            // Only the text after the last row of 80 '=' signs is read, as the latest screen.
            var last = AppHost.Printed.Split(new string('=', 80))[^1];
            return last.Contains("[stop Stop Tracking]") && last.Contains("[video frame]") && !last.Contains("Blinked 0 Times");
        }));
        AppHost.Send("tap Stop Tracking");
        AppHost.Send("quit");

        Assert.True(AppHost.WaitUntil(() => AppHost.Printed.Split(new string('=', 80))[^1].Contains("[play Start Tracking]")));
    }
}
