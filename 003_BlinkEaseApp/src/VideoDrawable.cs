/*
 * Draws the latest camera frame across the whole dirty rectangle of a GraphicsView, and redraws
 * the view after each frame is decoded.
 */
using BlinkEase.App.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;

namespace BlinkEase.App;

public class VideoDrawable(IAppLogger logger) : IDrawable
{
    private IAppLogger _logger = logger;
    private IImage? _image;
    private GraphicsView? _graphicsView;

    public void SetGraphicsView(GraphicsView graphicsView)
    {
        _graphicsView = graphicsView;
    }

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        if (_image != null)
            canvas.DrawImage(_image, dirtyRect.X, dirtyRect.Y, dirtyRect.Width, dirtyRect.Height);
    }

    public void UpdateImage(byte[] imageBytes)
    {
        // Decoding and swapping are posted to the main thread. The old image is disposed only
        // after the new one replaces it, and a frame that fails to decode is logged while the last
        // image stays shown.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                using var stream = new MemoryStream(imageBytes);
                var previousImage = _image;
                _image = PlatformImage.FromStream(stream);
                previousImage?.Dispose();
                _graphicsView?.Invalidate();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error updating image");
            }
        });
    }
}
