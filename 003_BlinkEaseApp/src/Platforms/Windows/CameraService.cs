/*
 * Captures video frames from a Windows camera through MediaCapture and hands them to a
 * caller-supplied callback as JPEG byte arrays. Initialize must run first. It opens the capture
 * device, picks the frame source with the preferred id or falls back to the first one, and creates
 * a BGRA8 frame reader. StartStreamingFrames then subscribes to frame arrivals, which are
 * throttled to the preferred rate and encoded off the event thread. StopStreamingFrames tears the
 * reader and device down, and the _isStreaming flag gates every arriving frame.
 */
using BlinkEase.App.Core;
using BlinkEase.Detection;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace BlinkEase.App.Platforms.Windows;

public class CameraService : ICameraService
{
    public CameraService(IAppLogger logger)
    {
        js = logger;
        // Defaults used until Initialize replaces them: an empty source id, 20 frames per second
        // and a 640 by 640 frame size.
        _preferences = new()
        {
            PreferedSourceId = "",
            PreferedFps = 20,
            PreferedResolution = (640, 640)
        };
        // MinValue makes the first arriving frame always pass the rate check in
        // FrameReader_FrameArrived, since the elapsed time is enormous.
        _lastFrameTime = DateTimeOffset.MinValue;
    }

    public bool Streaming => _isStreaming;

    public async Task<SourceDetails[]> ListSources()
    {
        try
        {
            using MediaCapture mediaCapture = new();
            // A temporary capture instance, disposed on return, is opened only to enumerate its
            // frame sources; any exception from initialization or enumeration is logged and yields
            // an empty array.
            await mediaCapture.InitializeAsync(_mediaCaptureSettings);

            return mediaCapture.FrameSources.Values.Select(source => new SourceDetails
            {
                Id = source.Info.Id,
                Name = source.Info.DeviceInformation?.Name ?? "Unnamed Source",
                Description = $"Type: {source.Info.MediaStreamType}, Kind: {source.Info.SourceKind}",
            }).ToArray();
        }
        catch (Exception e)
        {
            js.Error(e, "Failed to list camera sources");
            return [];
        }
    }

    public async Task Initialize(CameraPreferences preferences)
    {
        _preferences = preferences;

        // If no preferred source, use the first available
        if (string.IsNullOrEmpty(_preferences.PreferedSourceId))
        {
            var sources = await ListSources();
            if (sources.Length > 0)
                _preferences.PreferedSourceId = sources[0].Id ?? "";
        }

        _mediaCapture = new();

        await _mediaCapture.InitializeAsync(_mediaCaptureSettings);

        MediaFrameSource? frameSource = null;

        // Use try/catch to assert the source is found
        try
        {
            // First throws when no source matches the id, including an empty id left when
            // ListSources found nothing; the catch then takes the first source of this capture
            // instance and throws only if there is none.
            frameSource = _mediaCapture.FrameSources.Values
                .Where(frameSource => frameSource.Info.Id == _preferences.PreferedSourceId)
                .First();
        }
        catch
        {
            js.Information("Frame source not found with preferred source id {sourceId}. Trying to use default one.", _preferences.PreferedSourceId);
            frameSource = _mediaCapture.FrameSources.Values.FirstOrDefault()
                ?? throw new Exception("No default video source found");
        }

        js.Information("Using Video Source\nSource ID: {sourceId}, Type: {streamType}, Kind: {sourceKind}, Name: {name}",
            frameSource.Info.Id,
            frameSource.Info.MediaStreamType,
            frameSource.Info.SourceKind,
            frameSource.Info.DeviceInformation?.Name);

        // The reader delivers frames converted to BGRA8 at the preferred width and height, and
        // stays stopped until StartStreamingFrames starts it.
        MediaFrameReader frameReader = await _mediaCapture.CreateFrameReaderAsync(frameSource,
            MediaEncodingSubtypes.Bgra8,
            new BitmapSize(_preferences.PreferedResolution.Item1, _preferences.PreferedResolution.Item2));

        _frameReader = frameReader;
    }

    public async Task StartStreamingFrames(Action<Frame> onFrameCaptured, Action<Exception> onException)
    {
        if (_isStreaming)
            throw new Exception($"Frame reader is already running. Stop it by calling 'StopStreamingFrames' first.");

        _frameCallback = onFrameCaptured;
        _exceptionCallback = onException;
        // The handler is attached before StartAsync, yet frames arriving during the start are
        // still dropped because _isStreaming is set only once the start succeeds. This requires
        // Initialize to have created the reader.
        _frameReader!.FrameArrived += FrameReader_FrameArrived;

        MediaFrameReaderStartStatus status = await _frameReader.StartAsync();
        if (status != MediaFrameReaderStartStatus.Success)
            throw new Exception($"Unable to start frame reader: {status}");

        _isStreaming = true;
    }

    private void FrameReader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        if (!_isStreaming)
            return;

        var now = DateTimeOffset.Now;

        // Throttle: with PreferedFps 20 the minimum gap is 1000 / 20 = 50 ms, so a frame 30 ms
        // after the last accepted one is dropped and one 55 ms after is processed.
        if ((now - _lastFrameTime).TotalMilliseconds < 1000d / _preferences.PreferedFps)
            return;

        // Recorded before the background work starts, so the rate check and the Frame's Timestamp
        // both use the moment of acceptance, not the moment encoding finishes.
        _lastFrameTime = now;

        // Executed on a dedicated background thread while the callback is on the same thread
        _ = Task.Run(async () =>
        {
            try
            {
                using MediaFrameReference frameRef = sender.TryAcquireLatestFrame();
                // The latest frame is pulled rather than the one that raised the event, and the
                // call returns null when no frame is available.
                if (frameRef == null)
                    return;

                using VideoFrame? frame = frameRef.VideoMediaFrame?.GetVideoFrame();

                using SoftwareBitmap rawBitmap = frame?.SoftwareBitmap
                    ?? throw new Exception("Video frame has no SoftwareBitmap");

                // Convert video frame to software bitmap
                using SoftwareBitmap softwareBitmap = SoftwareBitmap.Convert(rawBitmap,
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Ignore);

                _frameCallback?.Invoke(new Frame
                {
                    Timestamp = now,
                    Bytes = await EncodeBitmapToJpegAsync(softwareBitmap)
                });
            }
            catch (Exception ex)
            {
                // Any failure in acquiring, converting or encoding goes to the exception callback
                // instead of ending unobserved in the discarded task.
                _exceptionCallback?.Invoke(ex);
            }
        });
    }

    public async Task StopStreamingFrames()
    {
        // Cleared first so that frames arriving while StopAsync is awaited return immediately.
        _isStreaming = false;

        if (_frameReader != null)
        {
            await _frameReader.StopAsync();

            _frameReader.FrameArrived -= FrameReader_FrameArrived;
            _frameReader.Dispose();
            _frameReader = null;
        }

        _frameCallback = null;
        _mediaCapture?.Dispose();
    }

    private IAppLogger js;
    private CameraPreferences _preferences;

    /// <summary>
    /// Shared by every MediaCapture this class opens: video only, with frames kept in CPU memory so
    /// they expose a SoftwareBitmap.
    /// </summary>
    private static readonly MediaCaptureInitializationSettings _mediaCaptureSettings = new()
    {
        StreamingCaptureMode = StreamingCaptureMode.Video,
        MemoryPreference = MediaCaptureMemoryPreference.Cpu,
    };

    private MediaCapture? _mediaCapture;
    private MediaFrameReader? _frameReader;

    private Action<Frame>? _frameCallback;
    private Action<Exception>? _exceptionCallback;

    private DateTimeOffset _lastFrameTime;

    private bool _isStreaming;

    /// <summary>
    /// Encode a bitmap to JPEG.
    /// </summary>
    private static async Task<byte[]> EncodeBitmapToJpegAsync(SoftwareBitmap bitmap)
    {
        using InMemoryRandomAccessStream stream = new();

        // Create encoder and encode
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();

        // Reset stream position
        stream.Seek(0);
        // Reads the whole encoded stream back from position zero into an array of exactly its
        // size.
        byte[] imageBytes = new byte[stream.Size];
        await stream.ReadAsync(imageBytes.AsBuffer(), (uint)stream.Size, InputStreamOptions.None);

        return imageBytes;
    }
}
