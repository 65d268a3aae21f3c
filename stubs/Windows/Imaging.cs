// Stand-in for the Windows imaging and stream APIs that the camera service calls: a BGRA8 bitmap,
// a JPEG encoder (written with ImageSharp), an in-memory stream and byte buffers.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }

    public enum BitmapAlphaMode { Ignore }

    public struct BitmapSize(uint width, uint height)
    {
        public uint Width = width;
        public uint Height = height;
    }

    public sealed class SoftwareBitmap(Image<Bgra32> image) : IDisposable
    {
        internal Image<Bgra32> Image { get; } = image;

        internal static SoftwareBitmap Load(byte[] bytes, BitmapSize size)
        {
            var image = SixLabors.ImageSharp.Image.Load<Bgra32>(bytes);
            if (image.Width != size.Width || image.Height != size.Height)
            {
                image.Mutate(ctx => ctx.Resize((int)size.Width, (int)size.Height));
            }
            return new SoftwareBitmap(image);
        }

        /// <summary>
        /// Format and alpha mode are ignored in this stub, which only copies the image; the real
        /// Convert changes the pixel format.
        /// </summary>
        public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format, BitmapAlphaMode alphaMode) =>
            new(source.Image.Clone());

        public void Dispose() => Image.Dispose();
    }

    public class BitmapEncoder
    {
        public static Guid JpegEncoderId { get; } = new("1a34f5c1-4a5a-46dc-b2e7-c7e2dba2bd56");

        readonly IRandomAccessStream _stream;
        SoftwareBitmap? _bitmap;

        BitmapEncoder(IRandomAccessStream stream) => _stream = stream;

        /// <summary>
        /// The encoder id is ignored, and FlushAsync always writes JPEG, unlike Windows, which
        /// picks the format by this id.
        /// </summary>
        public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream) =>
            Task.FromResult(new BitmapEncoder(stream));

        public void SetSoftwareBitmap(SoftwareBitmap bitmap) => _bitmap = bitmap;

        public Task FlushAsync() => _bitmap!.Image.CloneAs<Rgb24>().SaveAsJpegAsync(_stream.AsStream());
    }
}

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions { None }

    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        void Seek(ulong position);
        Stream AsStream();
    }

    internal class ArrayBuffer(byte[] array) : IBuffer
    {
        public byte[] Array { get; } = array;
        public uint Capacity => (uint)Array.Length;
        public uint Length { get; set; } = (uint)array.Length;
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        readonly MemoryStream _stream = new();

        public ulong Size => (ulong)_stream.Length;

        public void Seek(ulong position) => _stream.Position = (long)position;

        public Stream AsStream() => _stream;

        /// <summary>
        /// Takes only buffers made by AsBuffer in this stub; another IBuffer fails the cast.
        /// </summary>
        public async Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            var target = (ArrayBuffer)buffer;
            target.Length = (uint)await _stream.ReadAsync(target.Array.AsMemory(0, (int)Math.Min(count, target.Capacity)));
            return target;
        }

        public void Dispose() => _stream.Dispose();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
    }
}
