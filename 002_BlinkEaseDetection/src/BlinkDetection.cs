/*
 * Turns encoded frame images into per-frame eye states using two ONNX models run through ONNX
 * Runtime. For each frame, FillLandmarkInput runs the face detector on a padded 640 by 640 copy
 * and keeps the single most confident face box. It then crops around that box and writes a
 * normalized 256 by 256 patch into one shared batch buffer. RunEyesStateDetection runs the
 * landmark model once over the whole batch, computes an eye aspect ratio for each eye and labels
 * every frame OPEN, CLOSED or INVALID. InitializeModels must run before PredictEyeStates, because
 * both sessions start out null, and Dispose releases them.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Numerics;
using System.Reflection;

namespace BlinkEase.Detection
{
    public class BlinkDetection : IDisposable
    {
        /// <summary>
        /// Eye aspect ratio below which an eye counts as closed. The constructor always overwrites
        /// this default, and a frame is CLOSED only when both eyes are under it.
        /// </summary>
        readonly float _earThreshold = 0.2f;
        /// <summary>
        /// Both sessions are null until InitializeModels builds them from embedded model bytes.
        /// </summary>
        private InferenceSession _faceDetectionSession;
        private InferenceSession _landmarkDetectionSession;
        private readonly OnnxRuntimeProvider _runtimeProvider;

        private const int H_FACE_DETECTION = 640;
        private const int W_FACE_DETECTION = 640;
        private const int FACE_DETECTION_IMAGE_PIXELS = H_FACE_DETECTION * W_FACE_DETECTION;
        /// <summary>
        /// Length of one planar three-channel detector input: 3 × 640 × 640 = 1,228,800 floats.
        /// </summary>
        private const int FACE_DETECTION_IMAGE_DATALENGTH = 3 * H_FACE_DETECTION * W_FACE_DETECTION;
        private const int H_LANDMARKS_DETECTION = 256;
        private const int W_LANDMARKS_DETECTION = 256;
        private const int LANDMARKS_DETECTION_IMAGE_PIXELS = H_LANDMARKS_DETECTION * W_LANDMARKS_DETECTION;
        /// <summary>
        /// Size of each image's slot in the batched landmark buffer: 3 × 256 × 256 = 196,608
        /// floats, so image k starts at k × 196,608.
        /// </summary>
        private const int LANDMARKS_DETECTION_IMAGE_DATALENGTH = 3 * H_LANDMARKS_DETECTION * W_LANDMARKS_DETECTION;

        /// <summary>
        /// The detector's output scales. Each stride s has a square grid of 640 / s cells per side
        /// (80, 40 and 20), and its outputs are read under the names cls_s, obj_s and bbox_s.
        /// </summary>
        private readonly int[] strides = [8, 16, 32];
        private const float FACE_DETECTION_CONFIDENCE_THRESHOLD = 0.8f;
        /// <summary>
        /// Compared against the sigmoid of the landmark model's second output. Below it a frame is
        /// INVALID, whatever its eye ratios.
        /// </summary>
        private const float LANDMARKS_DETECTION_CONFIDENCE_THRESHOLD = 0.8f;
        /// <summary>
        /// Six landmark indices per eye, in the P1 to P6 order that CalculateEAR expects: first and
        /// fourth form the denominator distance, second–sixth and third–fifth the numerator
        /// distances.
        /// </summary>
        private readonly int[] leftEyeLandmarks = [263, 387, 385, 362, 380, 373];
        private readonly int[] rightEyeLandmarks = [33, 160, 158, 133, 153, 144];

        bool disposedValue;

        public BlinkDetection(float earThreshold = 0.2f, OnnxRuntimeProvider provider = OnnxRuntimeProvider.CPU)
        {
            _earThreshold = earThreshold;
            _runtimeProvider = provider;
        }

        /// <summary>
        /// Both sessions share one options object. The using declaration disposes it only when the
        /// method ends, after both sessions are built. A provider value outside the three cases
        /// appends nothing.
        /// </summary>
        public void InitializeModels()
        {
            using SessionOptions sessionOptions = new();
            switch (_runtimeProvider)
            {
                case OnnxRuntimeProvider.CPU:
                    sessionOptions.AppendExecutionProvider_CPU();
                    break;
                case OnnxRuntimeProvider.CoreML:
                    sessionOptions.AppendExecutionProvider_CoreML();
                    break;
                case OnnxRuntimeProvider.DirectML:
                    sessionOptions.AppendExecutionProvider_DML();
                    break;
                default:
                    break;
            }
            // GetModelBytes throws FileNotFoundException when a model resource is absent.
            _faceDetectionSession = new(GetModelBytes("face_detection_yunet_2023mar.onnx"), sessionOptions);
            _landmarkDetectionSession = new(GetModelBytes("face_landmarks_detector.onnx"), sessionOptions);
        }

        /// <summary>
        /// Returns one state per frame, in input order. Every frame is preprocessed into its own
        /// slot of a single buffer, the landmark model runs once on the whole batch, and each
        /// result takes the timestamp of the frame at the same index. The sequence is enumerated
        /// several times, so it must yield the same frames each time.
        /// </summary>
        public EyesState[] PredictEyeStates(IEnumerable<Frame> frames)
        {
            int count = frames.Count();
            float[] landmarksInput = new float[count * LANDMARKS_DETECTION_IMAGE_DATALENGTH];

            for (int i = 0; i < count; i++)
            {
                FillLandmarkInput(frames.ElementAt(i), landmarksInput, i);
            }

            EyesState[] states = RunEyesStateDetection(landmarksInput, count);

            for (int i = 0; i < count; i++)
            {
                states[i].Timestamp = frames.ElementAt(i).Timestamp;
            }

            return states;
        }

        private void FillLandmarkInput(Frame frame, float[] landmarksInput, int imageIndex)
        {
            float[] faceDetectionInput = new float[FACE_DETECTION_IMAGE_DATALENGTH];
            using Image<Rgb24> image = Image.Load<Rgb24>(frame.Bytes);
            // The image is resized in place. The detector's box coordinates below are therefore in
            // this 640 by 640 image and can be used directly for the later crop.
            image.Mutate(ctx =>
            {
                ctx.Resize(new ResizeOptions() { Mode=ResizeMode.BoxPad, Size = new Size(W_FACE_DETECTION, H_FACE_DETECTION)});
            });
            Span<Rgb24> pixels = new Rgb24[FACE_DETECTION_IMAGE_PIXELS];
            image.CopyPixelDataTo(pixels);
            // Detector input is planar: all blue values, then all green, then all red, as raw
            // 0–255 values. This matches the [1, 3, 640, 640] shape passed below.
            for (int i = 0; i < FACE_DETECTION_IMAGE_PIXELS; i++)
            {
                faceDetectionInput[i] = pixels[i].B;
                faceDetectionInput[i + pixels.Length] = pixels[i].G;
                faceDetectionInput[i + 2 * pixels.Length] = pixels[i].R;
            }

            Dictionary<string, float[]> faceDetectionResult = RunInference(faceDetectionInput, [1, 3, H_FACE_DETECTION, W_FACE_DETECTION], _faceDetectionSession);

            (int left, int top, int right, int bottom, float cof) faceBox = (0, 0, 0, 0, 0.0f);
            // Scans every cell of every stride and keeps the one box with the highest score at or
            // above 0.8. Because the test is >=, a later cell wins a tie. If no cell passes,
            // faceBox stays all zeros and the crop below becomes a 12 by 12 patch at the top-left
            // corner.
            for (int i = 0; i < strides.Length; i++)
            {
                int ncols = H_FACE_DETECTION / strides[i];
                int nrows = W_FACE_DETECTION / strides[i];

                float[] cls = faceDetectionResult[$"cls_{strides[i]}"];
                float[] obj = faceDetectionResult[$"obj_{strides[i]}"];
                float[] bbox = faceDetectionResult[$"bbox_{strides[i]}"];

                for (int row = 0; row < nrows; row++)
                {
                    for (int col = 0; col < ncols; col++)
                    {
                        int index = row * ncols + col;
                        // The score is the geometric mean of the clamped class and objectness
                        // values. For example, cls 0.9 and obj 0.8 give sqrt(0.72) ≈ 0.849, which
                        // passes.
                        float cof = (float)Math.Sqrt(Math.Clamp(cls[index], 0.0f, 1.0f) * Math.Clamp(obj[index], 0.0f, 1.0f));
                        if (cof >= FACE_DETECTION_CONFIDENCE_THRESHOLD && cof >= faceBox.cof)
                        {
                            // Offsets are in cells and sizes are log-scaled. For stride 16, col 20
                            // and offset 0.5, xCenter = 20.5 × 16 = 328. A width value of ln 10 ≈
                            // 2.303 gives 10 × 16 = 160, so left = 248 and right = 408.
                            float xCenter = (col + bbox[index * 4 + 0]) * strides[i];
                            float yCenter = (row + bbox[index * 4 + 1]) * strides[i];
                            float width = (float)Math.Exp(bbox[index * 4 + 2]) * strides[i];
                            float height = (float)Math.Exp(bbox[index * 4 + 3]) * strides[i];

                            float left = xCenter - width / 2.0f;
                            float top = yCenter - height / 2.0f;

                            faceBox = ((int)Math.Round(left), (int)Math.Round(top), (int)Math.Round(left + width), (int)Math.Round(top + height), cof);
                        }
                    }
                }
            }

            int boxWidth = faceBox.right - faceBox.left;
            int boxHeight = faceBox.bottom - faceBox.top;
            // Grows the box into a square 12 pixels wider than its longer side, capped at 628,
            // centers the padding and clamps it to the image; near an edge the rectangle can come
            // out smaller or non-square. Example: a box spanning 248..408 by 100..300 (160 by 200)
            // gives side 212 and padding of 52 and 12. The crop then starts at (222, 94) and is
            // 212 by 212.
            int boundingBoxSide = Math.Min(Math.Min(W_FACE_DETECTION, H_FACE_DETECTION) - 12, Math.Max(boxWidth, boxHeight) + 12);
            int padWidth = boundingBoxSide - boxWidth;
            int padHeight = boundingBoxSide - boxHeight;
            int newLeft = Math.Max(0, faceBox.left - padWidth / 2);
            int newTop = Math.Max(0, faceBox.top - padHeight / 2);
            int newRight = Math.Min(W_FACE_DETECTION, newLeft + boundingBoxSide);
            int newBottom = Math.Min(H_FACE_DETECTION, newTop + boundingBoxSide);

            Rectangle boundingBoxRectangle = new Rectangle(newLeft, newTop, newRight - newLeft, newBottom - newTop);
            image.Mutate(ctx =>
            {
                ctx.Crop(boundingBoxRectangle);
                ctx.Resize(W_LANDMARKS_DETECTION, H_LANDMARKS_DETECTION);
            });

            pixels = new Rgb24[LANDMARKS_DETECTION_IMAGE_PIXELS];
            image.CopyPixelDataTo(pixels);
            // Landmark input is interleaved RGB per pixel and scaled by (v − 127) / 128, so 0 maps
            // to about −0.99 and 255 to 1.0.
            for (int i = 0; i < LANDMARKS_DETECTION_IMAGE_PIXELS; i++)
            {
                Rgb24 pixel = pixels[i];
                landmarksInput[imageIndex * LANDMARKS_DETECTION_IMAGE_DATALENGTH + 3 * i + 0] = (pixel.R - 127.0f) / 128.0f;
                landmarksInput[imageIndex * LANDMARKS_DETECTION_IMAGE_DATALENGTH + 3 * i + 1] = (pixel.G - 127.0f) / 128.0f;
                landmarksInput[imageIndex * LANDMARKS_DETECTION_IMAGE_DATALENGTH + 3 * i + 2] = (pixel.B - 127.0f) / 128.0f;
            }
        }

        private EyesState[] RunEyesStateDetection(float[] landmarksInput, int imagesLength)
        {
            // The batch has shape [N, 256, 256, 3]. "Identity" holds 478 points of three floats
            // per image, so point p of image i starts at 478 × 3 × i + 3 × p, and only the first
            // two floats of each point are read. "Identity_1" holds one value per image.
            Dictionary<string, float[]> landmarksResult = RunInference(landmarksInput, [imagesLength, H_LANDMARKS_DETECTION, W_LANDMARKS_DETECTION, 3], _landmarkDetectionSession);

            EyesState[] results = new EyesState[imagesLength];

            for (int i = 0; i < imagesLength; i++)
            {
                // Computes the left eye first and then the right, so ears[0] and ears[1] follow
                // that order.
                float[] ears = (new int[][] { leftEyeLandmarks, rightEyeLandmarks })
                    .Select(landmarks =>
                    {
                        Vector2[] landmarkPoints = landmarks
                        .Select(index => new Vector2(landmarksResult["Identity"][478 * 3 * i + 3 * index + 0], landmarksResult["Identity"][478 * 3 * i + 3 * index + 1]))
                        .ToArray();
                        return CalculateEAR(landmarkPoints[0], landmarkPoints[1], landmarkPoints[2], landmarkPoints[3], landmarkPoints[4], landmarkPoints[5]);
                    })
                    .ToArray();

                // Sigmoid of the raw score: a value of ln 4 ≈ 1.386 gives 1 / (1 + 0.25) = 0.8,
                // which just meets the threshold. A confident frame is CLOSED only when both
                // ratios are below _earThreshold, so one open eye makes it OPEN.
                float confidence = 1.0f / (1.0f + (float)Math.Exp(-landmarksResult["Identity_1"][i]));
                results[i] = new EyesState
                {
                    Type = confidence < LANDMARKS_DETECTION_CONFIDENCE_THRESHOLD ? EyesStateType.INVALID :
                           (ears[0] < _earThreshold && ears[1] < _earThreshold ? EyesStateType.CLOSED : EyesStateType.OPEN),
                    Confidence = confidence
                };
            }

            return results;
        }

        /// <summary>
        /// Feeds the data as the session's first input and requests every output. Each output is
        /// copied into a new float array and then disposed, and the dictionary is fully built
        /// before sessionOutputs is disposed, so the returned arrays outlive the native values.
        /// Keys are the model's output names.
        /// </summary>
        private static Dictionary<string, float[]> RunInference(float[] data, long[] shape, InferenceSession session)
        {
            using OrtValue inputOrtValue = OrtValue.CreateTensorValueFromMemory(data, shape);
            Dictionary<string, OrtValue> inputs = new() { { session.InputNames[0], inputOrtValue } };
            using RunOptions runOptions = new();
            using IDisposableReadOnlyCollection<OrtValue> sessionOutputs =
                session.Run(runOptions, inputs, session.OutputNames);
            return new Dictionary<string, float[]>(session.OutputNames.Select((name, index) =>
            {
                using OrtValue output = sessionOutputs[index];
                return new KeyValuePair<string, float[]>(name, output.GetTensorDataAsSpan<float>().ToArray());
            }));
        }

        private static float Distance(in Vector2 A, in Vector2 B)
        {
            return new Vector2(A.X - B.X, A.Y - B.Y).Length();
        }

        /// <summary>
        /// Sum of the two numerator distances over twice the denominator distance. Example: gaps of
        /// 3 and 3 over a span of 20 give 6 / 40 = 0.15, below the default 0.2. A zero span yields
        /// infinity or NaN under float division.
        /// </summary>
        private static float CalculateEAR(in Vector2 P1, in Vector2 P2, in Vector2 P3, in Vector2 P4, in Vector2 P5, in Vector2 P6)
        {
            return (Distance(P2, P6) + Distance(P3, P5)) / (2.0f * Distance(P1, P4));
        }

        private static byte[] GetModelBytes(string modelPath)
        {
            Assembly assembly = typeof(BlinkDetection).Assembly;
            string resourceName = $"BlinkEase.Detection.Models.{modelPath}";
            using Stream stream = assembly.GetManifestResourceStream(resourceName) ?? throw new FileNotFoundException($"Embedded resource '{resourceName}' not found.");
            using MemoryStream ms = new();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated calls do nothing. The null-conditional calls allow disposal
            // before InitializeModels has run.
            if (!disposedValue)
            {
                if (disposing)
                {
                    _faceDetectionSession?.Dispose();
                    _landmarkDetectionSession?.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
