// Stand-in for the Windows camera APIs (Windows.Media.Capture and its frame reader). A device can't
// be had here, so the camera plays image files: each subfolder of the camera folder is one source
// (its id and name are the folder name), and its images, in name order and looped, arrive at 30
// frames a second. The camera folder is $BLINKEASE_CAMERA, else camera/ beside the app's binaries.
// When the folder is gone or holds no image, a frame comes without a video frame, as from an
// unplugged camera.
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Capture.Frames;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        public string Name { get; init; } = "";
    }
}

namespace Windows.Media.MediaProperties
{
    public static class MediaEncodingSubtypes
    {
        public static string Bgra8 => "BGRA8";
    }
}

namespace Windows.Media.Capture
{
    public enum StreamingCaptureMode { Video }

    public enum MediaCaptureMemoryPreference { Cpu }

    public enum MediaStreamType { VideoRecord }

    public class MediaCaptureInitializationSettings
    {
        public StreamingCaptureMode StreamingCaptureMode { get; set; }
        public MediaCaptureMemoryPreference MemoryPreference { get; set; }
    }

    public class MediaCapture : IDisposable
    {
        public static string CameraFolder =>
            Environment.GetEnvironmentVariable("BLINKEASE_CAMERA") is { Length: > 0 } folder
                ? folder
                : Path.Combine(AppContext.BaseDirectory, "camera");

        public IReadOnlyDictionary<string, MediaFrameSource> FrameSources { get; private set; } =
            new Dictionary<string, MediaFrameSource>();

        /// <summary>
        /// The settings are ignored in this stub; the real MediaCapture applies them when it opens
        /// a device.
        /// </summary>
        public Task InitializeAsync(MediaCaptureInitializationSettings settings)
        {
            string[] folders = Directory.Exists(CameraFolder) ? [.. Directory.GetDirectories(CameraFolder).Order()] : [];
            FrameSources = folders.ToDictionary(folder => Path.GetFileName(folder), folder => new MediaFrameSource(folder));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The subtype is ignored here, whereas the real reader converts frames to it; the size is
        /// applied by resizing each image as it loads.
        /// </summary>
        public Task<MediaFrameReader> CreateFrameReaderAsync(MediaFrameSource source, string subtype, BitmapSize size) =>
            Task.FromResult(new MediaFrameReader(source.Folder, size));

        public void Dispose()
        {
        }
    }
}

namespace Windows.Media.Capture.Frames
{
    using Windows.Media.Capture;

    public enum MediaFrameSourceKind { Color }

    public enum MediaFrameReaderStartStatus { Success }

    public class MediaFrameSourceInfo
    {
        public string Id { get; init; } = "";
        public DeviceInformation? DeviceInformation { get; init; }
        public MediaStreamType MediaStreamType => MediaStreamType.VideoRecord;
        public MediaFrameSourceKind SourceKind => MediaFrameSourceKind.Color;
    }

    public class MediaFrameSource(string folder)
    {
        internal string Folder { get; } = folder;

        public MediaFrameSourceInfo Info { get; } = new()
        {
            Id = Path.GetFileName(folder),
            DeviceInformation = new DeviceInformation { Name = Path.GetFileName(folder) },
        };
    }

    public class MediaFrameArrivedEventArgs
    {
    }

    public class MediaFrameReader(string folder, BitmapSize size) : IDisposable
    {
        static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp"];
        static readonly TimeSpan FrameInterval = TimeSpan.FromSeconds(1 / 30.0);

        readonly string[] _images = Directory.Exists(folder)
            ? [.. Directory.GetFiles(folder).Where(file => ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())).Order()]
            : [];
        long _frameIndex;
        CancellationTokenSource? _running;

        public event TypedEventHandler<MediaFrameReader, MediaFrameArrivedEventArgs>? FrameArrived;

        public Task<MediaFrameReaderStartStatus> StartAsync()
        {
            _running = new CancellationTokenSource();
            var token = _running.Token;
            _ = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(FrameInterval);
                try
                {
                    while (await timer.WaitForNextTickAsync(token))
                    {
                        Interlocked.Increment(ref _frameIndex);
                        FrameArrived?.Invoke(this, new MediaFrameArrivedEventArgs());
                    }
                }
                catch (OperationCanceledException)
                {
                }
            });
            // Always reports Success in this stub, unlike Windows, where a start can return a
            // failure status such as DeviceNotAvailable.
            return Task.FromResult(MediaFrameReaderStartStatus.Success);
        }

        public Task StopAsync()
        {
            _running?.Cancel();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Never returns null in this stub: with no readable image it gives a reference whose
        /// VideoMediaFrame is null, whereas the real reader returns null when no frame is
        /// available.
        /// </summary>
        public MediaFrameReference TryAcquireLatestFrame()
        {
            if (_images.Length == 0)
            {
                return new MediaFrameReference(null);
            }
            try
            {
                var image = _images[Interlocked.Read(ref _frameIndex) % _images.Length];
                return new MediaFrameReference(new VideoMediaFrame(SoftwareBitmap.Load(File.ReadAllBytes(image), size)));
            }
            catch (IOException)
            {
                // The folder or the image went away.
                return new MediaFrameReference(null);
            }
        }

        public void Dispose()
        {
            _running?.Cancel();
            _running?.Dispose();
        }
    }

    public class MediaFrameReference(VideoMediaFrame? videoMediaFrame) : IDisposable
    {
        public VideoMediaFrame? VideoMediaFrame { get; } = videoMediaFrame;

        public void Dispose()
        {
        }
    }

    public class VideoMediaFrame(SoftwareBitmap bitmap)
    {
        public Windows.Media.VideoFrame GetVideoFrame() => new(bitmap);
    }
}

namespace Windows.Media
{
    public class VideoFrame(SoftwareBitmap bitmap) : IDisposable
    {
        public SoftwareBitmap SoftwareBitmap { get; } = bitmap;

        public void Dispose() => SoftwareBitmap.Dispose();
    }
}
