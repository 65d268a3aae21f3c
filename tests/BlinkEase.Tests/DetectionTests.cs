/*
 * Runs the detection library on the sample camera's images with no app around it. A session must
 * find one typical blink, Dispose must wait for a batch running on another thread, and a
 * prediction must tell open, closed and faceless frames apart. The assembly attribute below runs
 * the test classes one after another, so their changes to the shared statics and the camera
 * variable don't overlap.
 */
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
        // The sample holds 60 frames, so the last one is stamped start + 50 × 59 = 2950 ms.
        Assert.Equal(start.AddMilliseconds(50 * 59), session.Summary.EndTime);
    }

    [Fact]
    public async Task DisposeWaitsForTheBatchRunningOnAnotherThread()
    {
        var session = new DetectionSession();
        session.Initialize(60, 0.2f, OnnxRuntimeProvider.CPU);
        var start = DateTimeOffset.UtcNow;
        var frames = SampleFrames().Select((bytes, i) => new Frame { Timestamp = start.AddMilliseconds(50 * i), Bytes = bytes }).ToArray();
        foreach (var frame in frames[..^1])
        {
            session.AddFrame(frame);
        }

        // The last frame starts the one batch of all 60; its end time is merged in just before.
        var batch = Task.Run(() => session.AddFrame(frames[^1]));
        // The end time matching the last frame's shows that the batch has taken that frame, so the
        // frame below arrives while the batch runs.
        Assert.True(SpinWait.SpinUntil(() => session.Summary.EndTime == frames[^1].Timestamp, TimeSpan.FromSeconds(10)));
        // A frame that arrives while the batch runs returns at once instead of waiting for it.
        session.AddFrame(new Frame { Timestamp = start.AddSeconds(10), Bytes = frames[0].Bytes });
        session.Dispose();

        // The frame at 10 s did not move the end time, and Dispose returned only after the batch's
        // blink was counted.
        Assert.Equal(1u, session.Summary.BlinksCount);
        Assert.Equal(frames[^1].Timestamp, session.Summary.EndTime);
        await batch;
    }

    [Fact]
    public void OpenClosedAndNoFaceFramesGiveTheirStates()
    {
        using var noFace = new MemoryStream();
        // A new Image<Rgb24> is all black, so it has no face; frames 0 and 31 of the sample are an
        // open and a closed one.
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
