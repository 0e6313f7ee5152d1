/*
 * Describes the OCR model pack expected in a folder beside the app and checks it before use.
 * FilesPresent is a quick existence check over every listed model and dictionary file plus the
 * platform's native libraries, which are probed in the runtime's configured native search path,
 * the app base directory and a runtimes architecture subfolder. Verify is the stronger check: it
 * hashes each requested file with SHA-256 and reports the first one whose digest differs or that
 * cannot be read.
 */
using System.Security.Cryptography;

namespace Sylavo.Core.Ocr;

// PP-OCRv5 ONNX 모델 팩 — 실행 파일 옆 `ocr/` 폴더에 둔다. 모델과 인식 사전(.txt) 모두
// SHA-256으로 무결성을 검사한다.
internal static class OcrModels
{
    public const string FolderName = "ocr";

    /// <summary>OCR 모델 팩의 기본 위치 — 앱 기준 폴더 아래 `ocr/`</summary>
    public static string DefaultDirectory => Path.Combine(AppContext.BaseDirectory, FolderName);

    /// <summary>
    /// Name is relative to the model folder, and Sha256 must be lowercase hex because Verify
    /// compares it ordinally against Convert.ToHexStringLower output.
    /// </summary>
    public sealed record ModelFile(string Name, string Sha256);

    public static readonly ModelFile Det = new("ch_PP-OCRv5_mobile_det.onnx", "4d97c44a20d30a81aad087d6a396b08f786c4635742afc391f6621f5c6ae78ae");
    public static readonly ModelFile Cls = new("ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx", "54379ae5174d026780215fc748a7f31910dee36818e63d49e17dc598ecc82df7");
    public static readonly ModelFile RecCjk = new("ch_PP-OCRv5_rec_mobile.onnx", "5825fc7ebf84ae7a412be049820b4d86d77620f204a041697b0494669b1742c5");
    public static readonly ModelFile DictCjk = new("ppocrv5_dict.txt", "d1979e9f794c464c0d2e0b70a7fe14dd978e9dc644c0e71f14158cdf8342af1b");
    public static readonly ModelFile RecKorean = new("korean_PP-OCRv5_rec_mobile.onnx", "cd6e2ea50f6943ca7271eb8c56a877a5a90720b7047fe9c41a2e541a25773c9b");
    public static readonly ModelFile DictKorean = new("ppocrv5_korean_dict.txt", "a88071c68c01707489baa79ebe0405b7beb5cca229f4fc94cc3ef992328802d7");

    /// <summary>
    /// FilesPresent checks this whole set, while callers can pass any subset to Verify.
    /// </summary>
    public static IReadOnlyList<ModelFile> All { get; } = [Det, Cls, RecCjk, DictCjk, RecKorean, DictKorean];

    public static bool FilesPresent(string? modelDirectory = null)
    {
        var dir = modelDirectory ?? DefaultDirectory;
        // Path and file-system errors, including an invalid directory string, are logged at debug
        // level and reported as not present instead of being thrown.
        try
        {
            // Model files are checked first, so one missing file returns false before any native
            // library probing.
            if (!All.All(m => File.Exists(Path.Combine(dir, m.Name)))) return false;
            return NativeLibraries.All(NativeLibraryExists);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { AppLog.Debug("OcrModels.FilesPresent", ex); return false; }
    }

    /// <summary>
    /// Evaluated once at type load: Windows gets the .dll names and every other platform gets the
    /// .so names.
    /// </summary>
    public static IReadOnlyList<string> NativeLibraries { get; } = Environment.OSVersion.Platform == PlatformID.Win32NT
        ? ["onnxruntime.dll", "libSkiaSharp.dll"] : ["libonnxruntime.so", "libSkiaSharp.so"];

    private static bool NativeLibraryExists(string fileName)
    {
        foreach (var directory in NativeSearchDirectories())
            if (File.Exists(Path.Combine(directory, fileName))) return true;
        return false;
    }

    private static IEnumerable<string> NativeSearchDirectories()
    {
        // When the runtime has a native search path configured, it is split on the platform path
        // separator and probed before the base directory.
        if (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") is string paths)
            foreach (var path in paths.SplitTrimmed(Path.PathSeparator))
                yield return path;
        yield return AppContext.BaseDirectory;
        // The lowercased process architecture, for example X64 becoming x64, selects the runtimes
        // subfolder.
        var architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        yield return Path.Combine(AppContext.BaseDirectory, "runtimes", "win-" + architecture, "native");
    }

    /// <summary>손상됐거나 읽을 수 없는 첫 파일명을, 전부 정상이면 null을 돌려준다</summary>
    public static string? Verify(string modelDirectory, IEnumerable<ModelFile> files)
    {
        foreach (var m in files)
        {
            var path = Path.Combine(modelDirectory, m.Name);
            // I/O and permission failures are logged as warnings and count as a damaged file, so
            // that name is returned.
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The whole file is streamed through SHA-256, and the first mismatch ends the loop
                // with that file's name.
                if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), m.Sha256, StringComparison.Ordinal))
                    return m.Name;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { AppLog.Warn("OcrModels.Verify: " + m.Name, ex); return m.Name; }
        }
        // Null means every file in the sequence matched, which also holds for an empty sequence.
        return null;
    }
}
