/*
 * Disposable OCR reader contract with a Load step and a cancellable Read that returns lines for
 * one image.
 */
namespace Sylavo.Core.Ocr;

public interface IOcrTextReader : IDisposable
{
    void Load();

    IReadOnlyList<OcrLine> Read(OcrImage image, CancellationToken token);
}
