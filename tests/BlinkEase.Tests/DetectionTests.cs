using BlinkEase.Detection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlinkEase.Tests;

public class DetectionTests
{
    public static string SampleCamera => Path.Combine(AppContext.BaseDirectory, "camera", "Sample Camera");

    static byte[][] SampleFrames() =>
        Directory.GetFiles(SampleCamera).Order().Select(File.ReadAllBytes).ToArray();

    [Fact]
    public void SampleFramesGiveASummaryWithTheirBlink()
    {
        using var session = new DetectionSession();
        session.Initialize(20, 0.2f, OnnxRuntimeProvider.CPU);
        var start = DateTimeOffset.UtcNow;
        var frames = SampleFrames();
        for (int i = 0; i < frames.Length; i++)
        {
            session.AddFrame(new Frame { Timestamp = start.AddMilliseconds(50 * i), Bytes = frames[i] });
        }

        Assert.Equal(1u, session.Summary.BlinksCount);
        Assert.Equal(1, session.Summary.BlinksByType[BlinkType.TYPICAL]);
        Assert.Equal(TimeSpan.FromMilliseconds(200), session.Summary.EyeRestDuration);
        Assert.Equal(start.AddMilliseconds(50 * 59), session.Summary.EndTime);
    }

    [Fact]
    public void OpenClosedAndNoFaceFramesGiveTheirStates()
    {
        using var noFace = new MemoryStream();
        new Image<Rgb24>(640, 640).SaveAsPng(noFace);
        var frames = SampleFrames();
        using var detection = new BlinkDetection(0.2f, OnnxRuntimeProvider.CPU);
        detection.InitializeModels();

        var states = detection.PredictEyeStates([
            new Frame { Bytes = frames[0] }, new Frame { Bytes = frames[31] }, new Frame { Bytes = noFace.ToArray() }]);

        Assert.Equal([EyesStateType.OPEN, EyesStateType.CLOSED, EyesStateType.INVALID], states.Select(s => s.Type));
        Assert.True(states[2].Confidence < 0.8f);
    }
}
