/*
 * Runs one blink-tracking session from camera start to stop: it initializes the camera and the
 * detection session, loads or saves the session record, streams frames into the session and checks
 * each frame against the reminder rules. Frames arrive through OnFrameCaptured and camera failures
 * through OnException, which stops the session and may schedule a restart with a doubling delay.
 * _autoStartToken and _lastAutoStartDelay are shared by the error path, the stop path and the
 * manual toggle. The UI hooks are called after start, after each frame and after stop.
 */
using System.Runtime.InteropServices;

using BlinkEase.Detection;
using BlinkEase.Persistence;


namespace BlinkEase.App.Core
{
    public class DetectionLifecycle
    {
        private readonly IAppLogger Logger;
        private readonly UserPreferences _preferences;
        private readonly ICameraService _cameraService;
        /// <summary>
        /// The same session object serves every run: StopStreamingFrames disposes it and a later
        /// start calls Initialize on it again.
        /// </summary>
        private readonly DetectionSession _currentSession;
        private readonly INotificationManagerService _notificationService;
        /// <summary>
        /// Set when streaming starts, then cancelled, disposed and cleared to null on stop.
        /// </summary>
        private CancellationTokenSource? _currentSessionSyncToken;
        /// <summary>
        /// Starts at MinValue so the first eligible frame can alert at once; SendLowBPMReminder
        /// moves it forward.
        /// </summary>
        private DateTimeOffset _lastAlertTime;
        /// <summary>
        /// Delay before an automatic restart: it starts at one minute, doubles after each restart
        /// attempt on error and returns to one minute on a manual toggle.
        /// </summary>
        private TimeSpan _lastAutoStartDelay;
        private CancellationTokenSource? _autoStartToken;
        public SessionSummary CurrentSessionSummary { get => _currentSession.Summary; }
        public Action OnStartStreamingFrames { get; set; }
        public Action<Frame> OnAddingFrames { get; set; }
        public Action OnStopStreamingFrames { get; set; }

        private Action<Exception> OnSyncException => (exception) =>
        {
            Logger.Error(exception, "Sync failed with exception for session {sessionId}", _currentSession.SessionId);
        };

        public DetectionLifecycle(UserPreferences preferences, ICameraService cameraService, DetectionSession detectionSession, INotificationManagerService notificationService, IAppLogger logger)
        {
            Logger = logger;
            _preferences = preferences;
            _cameraService = cameraService;
            _currentSession = detectionSession;
            _notificationService = notificationService;
            // Set default actions to avoid null checks later
            OnStartStreamingFrames = () => { };
            OnAddingFrames = (Frame frame) => { };
            OnStopStreamingFrames = () => { };
            _lastAlertTime = DateTimeOffset.MinValue;
            _lastAutoStartDelay = TimeSpan.FromMinutes(1);
        }

        private OnnxRuntimeProvider ResolveOnnxRuntimeProvider()
        {
            // ForceUseCPU defaults to true, so unless the user clears it detection runs on CPU and
            // the platform check and its log line are skipped.
            if (_preferences.ForceUseCPU)
            {
                return OnnxRuntimeProvider.CPU;
            }
            Logger.Information("Resolving Runtime Provider for {OS} ({arch})", $"{RuntimeInformation.OSDescription}", RuntimeInformation.OSArchitecture);
            // Windows on x64 gets CUDA and macOS on Arm64 gets CoreML; any other OS and
            // architecture pair falls back to CPU.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && RuntimeInformation.OSArchitecture == Architecture.X64)
            {
                return OnnxRuntimeProvider.Cuda;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && RuntimeInformation.OSArchitecture == Architecture.Arm64)
            {
                return OnnxRuntimeProvider.CoreML;
            }
            return OnnxRuntimeProvider.CPU;
        }

        public async Task StartStreamingFrames(bool silent = true)
        {
            try
            {
                // Returns early while the camera already streams, so a second call does not
                // re-initialize a live session.
                if (_cameraService.Streaming)
                {
                    return;
                }

                // Initialize the camera service with the preferred camera source ID
                await _cameraService.Initialize(_preferences.CameraPreferences);
                Logger.Information("Camera Service Initialized (1/4)...");

                // Initialize the blink detector to start detecting blinks from the camera service frames
                var onnxRuntimeProvider = ResolveOnnxRuntimeProvider();
                // The session gets its fps, EAR threshold and provider here, before any
                // persistence call or frame reaches it.
                _currentSession.Initialize(_preferences.CameraPreferences.PreferedFps, _preferences.EarThreshold, onnxRuntimeProvider);
                Logger.Information("Current Session Initialized (2/4)...");

                // A stored summary is loaded into the session so counting continues from it; a new
                // record is saved only when none exists.
                var persistedSummary = await SessionPersistenceMethods.FetchSummary(_currentSession);
                if (persistedSummary is not null)
                {
                    _currentSession.PreloadSummary(persistedSummary); // Preload the summary from the database to continue the session            
                }
                else
                {
                    await SessionPersistenceMethods.SaveToDatabase(_currentSession); // Ensure the session is saved to the database before starting detection
                }
                Logger.Information("Current Session Synced to Database (3/4)...");

                // From here on, frames flow to OnFrameCaptured and camera errors to OnException;
                // the periodic sync is attached only after streaming has started.
                await _cameraService.StartStreamingFrames(OnFrameCaptured, OnException);
                Logger.Information("Started Streaming Frames (4/4)...");
                OnStartStreamingFrames?.Invoke();
                _currentSessionSyncToken = _currentSession.AttachPeriodicSyncTask(TimeSpan.FromMinutes(1), OnSyncException); // Sync session every 1 minute

                if (!silent)
                {
                    SendSessionStartReminder();
                }
            }
            catch (Exception exception)
            {
                // Any failure above is logged and swallowed, so callers get a completed task and
                // can only tell the outcome from the camera's Streaming state.
                Logger.Error(exception, "Couldn't start streaming frames");
            }

        }

        private Action<Frame> OnFrameCaptured => (Frame frame) =>
            {
                _currentSession.AddFrame(frame);
                OnAddingFrames?.Invoke(frame);
                // With the default 20-minute ReminderInterval, at most one low-rate alert is sent
                // per 20 minutes.
                if (DateTimeOffset.Now < _lastAlertTime + _preferences.ReminderInterval)
                {
                    // Don't send alert if the reminder interval have not passed since the last alert
                    return;
                }
                // Example: a TotalDuration of 23.4 minutes gives lastMinute 23, and Range(18, 5)
                // requires minutes 18 to 22 to have blink counts; the running minute 23 is not
                // required.
                var lastMinute = (int)CurrentSessionSummary.TotalDuration.TotalMinutes;
                if (!Enumerable.Range(lastMinute - 5, 5).All(min => CurrentSessionSummary.BlinksByMinute.ContainsKey((uint)min)))
                {
                    // Don't send alert if there is no data for the last 5 minutes
                    return;
                }
                // With a 20-minute interval and lastMinute 23, trackStartMinute is 3, so minutes 4
                // onward are averaged. A session shorter than the interval gives a negative start
                // and no alert, and a zero interval makes the start equal lastMinute, which also
                // gives no alert.
                var trackStartMinute = lastMinute - _preferences.ReminderInterval.TotalMinutes;
                if (trackStartMinute < 0 || trackStartMinute == lastMinute)
                {
                    return;
                }
                var blinkCounts = CurrentSessionSummary.BlinksByMinute.Where(kvp => kvp.Key > trackStartMinute).Select(kvp => kvp.Value);
                // The average covers only the minutes present in BlinksByMinute, and the ushort
                // cast truncates, so 14.8 is reported as 14 and, against the default target of 15,
                // still alerts.
                var minuteAverageBPM = blinkCounts.Any() ? blinkCounts.Average() : 0;
                if (minuteAverageBPM < _preferences.TargetMinBpm)
                {
                    SendLowBPMReminder((ushort)minuteAverageBPM);
                }
            };

        /// <summary>
        /// Async lambda assigned to an Action, so the camera service cannot await it; its failures
        /// are logged here, and a restart cancelled by a stop ends quietly.
        /// </summary>
        private Action<Exception> OnException => async (Exception exception) =>
        {
            try
            {
                Logger.Error(exception, "Ending the session due to exception on frame callback");
                // Stopping with silent false sends the stop notification, which quotes the current
                // _lastAutoStartDelay, the same delay used for the restart below.
                await StopStreamingFrames(silent: false);
                if(_preferences.AutoTrackOnError == false)
                {
                    return;
                }
                // Attempt to restart streaming after a delay
                _autoStartToken?.Cancel();
                _autoStartToken?.Dispose();

                _autoStartToken = new CancellationTokenSource();
                // A stop cancels the token, which ends the delay before the restart.
                var autoStartToken = _autoStartToken.Token;
                // The await covers the whole delay plus the restart, so the delay doubles only
                // after a restart attempt returns: across repeated errors the waits are 1, 2, then
                // 4 minutes. A cancelled wait throws OperationCanceledException and skips the
                // doubling.
                await Task.Run(async () => 
                {
                    await Task.Delay(_lastAutoStartDelay, autoStartToken);
                    await StartStreamingFrames(silent: false);
                }, autoStartToken);

                _lastAutoStartDelay = _lastAutoStartDelay * 2; // Exponential backoff for retry delay
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Logger.Error(e, "Couldn't end or restart the session after the frame callback exception");
            }
        };

        public async Task StopStreamingFrames(bool silent = true)
        {
            // The camera is stopped before the session is persisted and disposed, so frame
            // delivery ends before the session is released.
            if (_cameraService.Streaming)
            {
                await _cameraService.StopStreamingFrames();
            }
            // Cancelling here aborts a pending automatic restart, so a stop during the backoff
            // wait keeps the camera off.
            _autoStartToken?.Cancel();
            _autoStartToken?.Dispose();
            _autoStartToken = null;
            _currentSessionSyncToken?.Cancel();
            _currentSessionSyncToken?.Dispose();
            _currentSessionSyncToken = null;
            // The final summary is written before Dispose, while the session is still live.
            await SessionPersistenceMethods.UpdateInDatabase(_currentSession);
            _currentSession.Dispose();
            OnStopStreamingFrames?.Invoke();
            if (!silent)
            {
                SendSessionStopReminder();
            }
            Logger.Information("Stopped streaming frames for session: {sessionId}", _currentSession.SessionId);
        }

        public async Task StartOrStopStreamingFrames()
        {
            _lastAutoStartDelay = TimeSpan.FromMinutes(1); // Reset the delay if user manually starts or stops
            // Chooses stop or start from the camera's Streaming state; both calls use the silent
            // default, so the toggle sends no start or stop notification.
            if (_cameraService.Streaming)
            {
                await StopStreamingFrames();
            }
            else
            {
                await StartStreamingFrames();
            }
        }

        private void SendLowBPMReminder(ushort actualBpm)
        {
            var title = $"Low Blinking Rate: {actualBpm} BPM";
            var message = $"Your target rate is {_preferences.TargetMinBpm} BPM. Try blinking consiously and taking occasional screen breaks to minimize strain on your eyes.";
            Logger.Information("LOW BPM ALERT FOR SESSION {sessionId}: {BPM} | {targetBpm}", _currentSession.SessionId, actualBpm, _preferences.TargetMinBpm);
            // The throttle in OnFrameCaptured compares against this time.
            _lastAlertTime = DateTimeOffset.Now; // Update last alert time
            // Rates below 20 use a numbered icon, so 12 BPM gives num12.scale-100.png; 20 and
            // above use the app icon.
            var iconName = actualBpm < 20 ? $"num{actualBpm}" : "blinkease512";
            _notificationService.SendNotification(title, message, iconName + ".scale-100.png", isUrgent: true, null);
        }

        private void SendSessionStartReminder()
        {
            var title = "New Session Started";
            var message = $"A new session has started to track your blinking rate. You can stop the session using the 'Stop Tracking' button.";
            _notificationService.SendNotification(title, message, "blinkease512.scale-100.png");
        }

        private void SendSessionStopReminder()
        {
            var title = "Active Session Stopped";
            var message = $"The session to track your blinking rate has stopped. BlinkEase will try to start a new session after {_lastAutoStartDelay.TotalMinutes} minutes.";
            _notificationService.SendNotification(title, message, "blinkease512.scale-100.png");
        }
    }
}
