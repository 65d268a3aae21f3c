/*
 * Enumerates four ONNX Runtime execution providers: CPU, DirectML, CoreML and CUDA.
 */
namespace BlinkEase.Detection
{
    public enum OnnxRuntimeProvider { CPU, DirectML, CoreML, Cuda }
}
