namespace Sylavo.Core.Ocr;

/// <summary>One recognised line: its text and bounding box in pixels.</summary>
public sealed record OcrLine(string Text, int Left, int Top, int Right, int Bottom);

/// <summary>
/// Thrown when the recognition engine can't load at all - bundled model missing,
/// ONNX files fail their load check. Distinct from a recognition failure on one
/// file, so batch callers can react to the engine itself broken (stop the whole
/// batch instead of attempting it on every file).
/// </summary>
public sealed class OcrUnavailableException : Exception
{
    /// <summary>
    /// The message and the optional inner exception go straight to Exception, so the load failure's
    /// cause stays reachable through InnerException.
    /// </summary>
    public OcrUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}
