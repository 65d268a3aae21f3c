/*
 * Declares the logging, camera and notification contracts that DetectionLifecycle depends on, so
 * the lifecycle code calls only these members.
 */
using BlinkEase.Detection;

namespace BlinkEase.App.Core
{
    public interface IAppLogger
    {
        void Information(string messageTemplate, params object[] propertyValues);
        void Warning(string messageTemplate, params object[] propertyValues);
        void Error(Exception exception, string messageTemplate, params object[] propertyValues);
    }

    public interface ICameraService
    {
        bool Streaming { get; }
        Task Initialize(CameraPreferences cameraPreferences);
        Task<SourceDetails[]> ListSources();
        /// <summary>
        /// DetectionLifecycle passes a per-frame handler and an error handler that stops the
        /// session.
        /// </summary>
        Task StartStreamingFrames(Action<Frame> onFrameCaptured, Action<Exception> onException);
        Task StopStreamingFrames();
    }

    public interface INotificationManagerService
    {
        event EventHandler NotificationReceived;

        /// <summary>
        /// isUrgent is set only for low-rate alerts; both session notices leave it false and
        /// notifyTime null.
        /// </summary>
        void SendNotification(string title, string message, string? icon = null, bool isUrgent = false, DateTime? notifyTime = null);
        void ReceiveNotification(string title, string message);
    }
}
