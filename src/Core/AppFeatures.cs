/*
 * Reports which features this build offers. Google and OCR follow variant defaults, OCR also needs
 * its model files, and the context menu depends on whether the app runs as a Store package. Tests
 * can force Google or OCR through a disposable override kept in a shared static field. Disposing
 * restores whatever override was there before, so nested overrides must be disposed in reverse
 * order.
 */
using Sylavo.Core.Ocr;
using Sylavo.UI;

namespace Sylavo.Core;

// ビルドごとの機能の有無。
public static class AppFeatures
{
    private static bool? _googleOverride;

    // Google 機能を含むビルドか。
    private static readonly bool GoogleBuild = VariantFeatures.GoogleDefault;

    public static bool GoogleEnabled => _googleOverride ?? GoogleBuild;

    // Store パッケージでもコンテキスト メニューを使えるか。
    public const bool StoreContextMenuEnabled =
#pragma warning disable S2223
        true;
#pragma warning restore S2223

    private static readonly bool StoreContextMenu = StoreContextMenuEnabled;

    public static bool ContextMenuAvailable => ContextMenuAvailableFor(EditionService.IsStorePackaged);

    /// <summary>
    /// Outside a Store package the menu is always available; inside one it follows
    /// StoreContextMenu.
    /// </summary>
    internal static bool ContextMenuAvailableFor(bool storePackaged)
        => !storePackaged || StoreContextMenu;

    // ── OCR ──

    // OCR を含むビルドか。
    private static readonly bool OcrBuild = VariantFeatures.OcrDefault;

    // モデル ファイルの有無は一度だけ調べる。
    private static readonly Lazy<bool> OcrFilesPresent = new(() => OcrModels.FilesPresent());

    /// <summary>
    /// An override wins even when the model files are missing. Otherwise the files are checked only
    /// on the first read.
    /// </summary>
    public static bool OcrEnabled => _ocrOverride ?? OcrAvailable(OcrBuild, OcrFilesPresent.Value);

    internal static bool OcrAvailable(bool build, bool filesPresent) => build && filesPresent;

    private static bool? _ocrOverride;

    // テスト用に一時的に上書きし、Dispose で元の値へ戻す。
    internal static IDisposable OverrideOcrForTest(bool enabled)
    {
        bool? saved = _ocrOverride;
        _ocrOverride = enabled;
        return new Restore(() => _ocrOverride = saved);
    }

    internal static IDisposable OverrideGoogleForTest(bool enabled)
    {
        bool? saved = _googleOverride;
        _googleOverride = enabled;
        return new Restore(() => _googleOverride = saved);
    }

    private sealed class Restore : IDisposable
    {
        private Action _undo;
        public Restore(Action undo) => _undo = undo;
        public void Dispose() => _undo();
    }
}
