/*
 * Buffers incoming frames, runs blink detection on them in batches and folds the results into a
 * running SessionSummary. Initialize must come first: it resets the times and buffers and builds a
 * fresh BlinkDetection with its models loaded. Each AddFrame call, under one lock, appends the
 * frame, moves EndTime forward and merges a summary holding only times. Once FramesPerSecond
 * frames are buffered, it predicts their eye states. Once the accumulated states end in OPEN, it
 * turns them into breaks and blinks and merges those as well.
 */
namespace BlinkEase.Detection
{
    public class DetectionSession : IDisposable
    {
        /// <summary>
        /// The start time as whole minutes since the Unix epoch. The seconds are cast to int before
        /// dividing, so 6,059 s gives 100.
        /// </summary>
        public int SessionId => (int)StartTime.ToUnixTimeSeconds() / 60;
        private DateTimeOffset StartTime { get; set; }
        private DateTimeOffset EndTime { get; set; }
        private TimeSpan Duration => EndTime - StartTime;

        private float FramesPerSecond { get; set; } = 24;

        private BlinkDetection _blinkDetection;
        readonly List<Frame> _frames = [];
        readonly List<EyesState> _eyesStates = [];
        
        bool _busy = false;
        private bool disposedValue;
        private readonly Lock _lock = new();

                private SessionSummary _summary;


        public void Initialize(float framesPerSecond, float earThreshold, OnnxRuntimeProvider onnxProvider)
        {
            FramesPerSecond = framesPerSecond;
            StartTime = DateTimeOffset.UtcNow;
            EndTime = DateTimeOffset.UtcNow;
            _frames.Clear();
            _eyesStates.Clear();

            _blinkDetection?.Dispose();
            _blinkDetection = new BlinkDetection(earThreshold, onnxProvider);
            _blinkDetection.InitializeModels();
            PreloadSummary();
        }

        public void PreloadSummary()
        {
            _summary = new SessionSummary()
            {
                Id = SessionId,
                StartTime = StartTime,
                EndTime = EndTime,
                TotalDuration = Duration
            };
        }

        public void PreloadSummary(SessionSummary sessionSummary)
        {
            _summary = sessionSummary;
            StartTime = sessionSummary.StartTime;
        }

        public void AddFrame(Frame frame)
        {
            // A frame that finds a batch running returns at once: it runs on a thread-pool thread,
            // and waiting there for the batch could starve the pool that the batch itself uses.
            if (!_lock.TryEnter())
            {
                return;
            }

            try
            {
                _frames.Add(frame);
                // EndTime only moves forward, so a frame arriving out of order keeps the later
                // time.
                EndTime = EndTime < frame.Timestamp ? frame.Timestamp : EndTime;

                _summary += new SessionSummary()
                {
                    Id = SessionId,
                    StartTime = StartTime,
                    EndTime = EndTime
                };
                // With the default of 24, prediction runs once 24 frames are buffered and sends
                // all of them through one batched landmark inference.
                if (_busy || _frames.Count < FramesPerSecond)
                {
                    return;
                }

                _busy = true;
                EyesState[] eyesStates = _blinkDetection.PredictEyeStates(_frames);
                _frames.Clear();
                _eyesStates.AddRange(eyesStates);
                _busy = false;
                // States are kept until the latest one is OPEN. CountBreaksAndBlinks records a
                // blink or break only when a later state closes it, so clearing after a trailing
                // CLOSED or INVALID run would lose that run.
                if(_eyesStates.Count < 2 || _eyesStates[^1].Type != EyesStateType.OPEN)
                {
                    return;
                }

                // Blink and break times are measured from StartTime, so the per-minute counts in
                // the summary start at the session start.
                SessionSummary summary = _eyesStates.CountBreaksAndBlinks().ToSessionSummary(StartTime);
                _eyesStates.Clear();
                summary.Id = SessionId;
                summary.EndTime = EndTime;
                _summary += summary;
            }
            finally
            {
                _lock.Exit();
            }
        }

        public SessionSummary Summary => _summary;

        protected virtual void Dispose(bool disposing)
        {
            // Takes the same lock as AddFrame, so a running batch finishes before the detector is
            // released. The finalizer path skips disposing the detector but still drops it and
            // clears the buffers.
            lock (_lock)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        _blinkDetection?.Dispose();
                    }

                    _blinkDetection = null;
                    _eyesStates.Clear();
                    _frames.Clear();

                    disposedValue = true;
                }
            }
        }

        ~DetectionSession()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
