/*
 * Collects ceilings for sizes, counts, nesting depth, time and pixels as constants, plus a helper
 * pair that checks a file's length against a byte ceiling. ExceedsSizeLimit reads the length from
 * the file system and hands the comparison to IsTooLarge, so the boundary rule lives in one place.
 * Byte products that pass the int range are built with an L-suffixed operand: 2 * 1024 * 1024 *
 * 1024 is 2,147,483,648, one more than int.MaxValue. The cache touch interval is static readonly
 * rather than const because a TimeSpan cannot be a constant.
 */
namespace Sylavo.Core;

/// <summary>セキュリティ強化で導入した上限値を集約する。</summary>
public static class Limits
{
    /// <summary>.xlsx 行単位: 表 1行に詰め込めるセル数の上限。</summary>
    public const long HitRowTableMaxCells = 300_000;

    /// <summary>.xlsx 行単位: 1行出力の文字数上限。</summary>
    public const long HitRowTableMaxChars = 3_000_000;

    /// <summary>.xlsx の最大行数。</summary>
    public const int XlsxMaxRows = 1_048_576;

    /// <summary>フォルダ履歴（最近使ったフォルダ）の件数上限。</summary>
    public const int FolderHistoryMax = 15;

    /// <summary>お気に入りフォルダの登録件数上限。
    /// FolderHistoryMax と値は同じだが意味が独立しているため定数を分ける。</summary>
    public const int FavoriteFolderMax = 15;

    /// <summary>検索履歴の件数上限。</summary>
    public const int SearchHistoryMax = 15;

    /// <summary>検索履歴の保存容量上限（バイト。UTF-8 の byte 数で判定）。
    /// 件数上限と独立に効かせる（長い検索語 × 15件でも肥大化しないように）。</summary>
    public const long SearchHistoryMaxBytes = 4 * 1024 * 1024;

    /// <summary>Markdown プレビューのテキスト上限（文字）。</summary>
    public const int MarkdownPreviewMaxChars = 1_000_000;

    /// <summary>Google Workspace ショートカット（.gsheet/.gslides/.gdoc 等）のファイルサイズ上限（バイト）。
    /// JSON 解析前のサイズセーフティネット。</summary>
    public const long GoogleShortcutMaxBytes = 64 * 1024;

    /// <summary>検索語の入力文字数上限。</summary>
    public const int SearchQueryMaxChars = 10000;

    /// <summary>XML 読み込みの上限（Excel・ODF 共通）。
    /// MaxCharactersFromEntities: エンティティ展開で生じる文字の累計上限（展開爆弾への防衛）。
    /// MaxCharactersInDocument: ドキュメント全体の文字数上限。
    /// MaxDepth: 要素のネスト深さ上限。</summary>
    public const long XmlMaxCharactersFromEntities = 1_000_000;
    /// <summary>
    /// One billion characters, a thousand times the entity-expansion ceiling above, so the limit on
    /// the whole document is far looser than the limit on expansion.
    /// </summary>
    public const long XmlMaxCharactersInDocument = 1_000_000_000;
    /// <summary>
    /// This counts nested elements, not characters, so it is an int while the two character
    /// ceilings above are long.
    /// </summary>
    public const int XmlMaxDepth = 1000;

    /// <summary>ZIP エントリ数の上限。</summary>
    public const int ZipMaxEntries = 10000;

    /// <summary>ODS の検証で扱うセル数・繰り返しセル数の上限。</summary>
    public const int OdsValidationCellsMax = 10000;
    /// <summary>
    /// Kept as its own constant with the same value as OdsValidationCellsMax, so either one can
    /// change without the other.
    /// </summary>
    public const int OdsRepeatedCellsMax = 10000;

    /// <summary>ZIP 解凍後の累計サイズ上限（バイト）。</summary>
    public const long ZipMaxTotalUncompressedBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>ZIP の圧縮率（解凍後:圧縮時）の上限。</summary>
    public const long ZipMaxCompressionRatio = 1000L;

    /// <summary>比率チェックを有効にするエントリの最低未解凍サイズ（この値未満は除外する）。</summary>
    public const long ZipRatioCheckMinBytes = 64L * 1024 * 1024;

    /// <summary>設定ファイル（settings.json）のサイズ上限（バイト）。</summary>
    public const long SettingsMaxBytes = 1024 * 1024;

    /// <summary>設定の JSON 解析の深さ上限。</summary>
    public const int SettingsJsonMaxDepth = 32;

    /// <summary>一時ファイルの保持時間（時間）。</summary>
    public const int TempHitFileRetentionHours = 24;

    /// <summary>TSV クリップボードコピーの上限行数。</summary>
    public const int TsvClipboardCopyMaxRows = 50_000;

    /// <summary>ウィンドウ位置の復元で記録位置を破棄する仮想画面からの距離（ピクセル）。</summary>
    public const int WindowOffScreenGuardPx = 80;

    /// <summary>コマンドラインから受け取るファイルパスの長さ上限。</summary>
    public const int StartupPathMaxChars = 4096;

    /// <summary>1 ファイルあたりの正規表現タイムアウト回数の上限。</summary>
    public const int RegexTimeoutsPerFileMax = 10;

    /// <summary>PDF のファイルサイズ上限（バイト）。</summary>
    public const long PdfMaxBytes = 256L * 1024 * 1024;

    /// <summary>CSV のファイルサイズ上限（バイト）。</summary>
    public const long CsvMaxBytes = 256L * 1024 * 1024;

    /// <summary>.xls のファイルサイズ上限（バイト）。</summary>
    public const long XlsMaxBytes = 256L * 1024 * 1024;

    /// <summary>Google スプレッドシートのセル数上限。</summary>
    public const long GSheetCellsMax = 1_000_000;

    /// <summary>OCR 対象画像のファイルサイズ上限（バイト）。</summary>
    public const long OcrImageMaxBytes = 128L * 1024 * 1024;

    /// <summary>OCR 対象画像の画素数上限（幅×高さ）。</summary>
    public const long OcrImageMaxPixels = 60_000_000;

    /// <summary>OCR 処理用に縮小した作業画像の画素数上限（4096×4096）。</summary>
    public const long OcrWorkMaxPixels = 16L * 1024 * 1024;

    /// <summary>OCR 対象とする画像の短辺の最小値（ピクセル）。</summary>
    public const int OcrImageMinShortSidePx = 10;

    /// <summary>OCR 対象とする画像の長辺の最小値（ピクセル）。</summary>
    public const int OcrImageMinLongSidePx = 24;

    /// <summary>長辺がこの値未満の画像は拡大してから OCR する（ピクセル）。</summary>
    public const int OcrUpscaleBelowLongSidePx = 1024;

    /// <summary>文字検出に渡す画像の最大辺（ピクセル）。</summary>
    public const int OcrDetMaxSidePx = 2560;

    /// <summary>1画像の OCR 処理全体の時間制限（ミリ秒）。</summary>
    public const int OcrImageTimeoutMs = 60000;

    /// <summary>1回の検索で OCR する画像の最大数（枚）。</summary>
    public const int OcrMaxImagesPerSearch = 1000;

    /// <summary>スキャン/画像PDFのレンダリング解像度（pixel/インチ）。</summary>
    public const double OcrPdfPageDpi = 200;

    /// <summary>OCR 結果キャッシュの容量上限（バイト）。</summary>
    public const long OcrCacheMaxBytes = 200L * 1024 * 1024;

    /// <summary>キャッシュヒット時に最終使用時刻を更新する間隔。</summary>
    public static readonly TimeSpan OcrCacheTouchInterval = TimeSpan.FromDays(1);

    /// <summary>ファイルの長さが上限を超えるかを判定する。長さを取得できない場合は上限内として扱う。</summary>
    internal static bool ExceedsSizeLimit(string path, long max)
    {
        // Only the length lookup is guarded. The FileInfo constructor and Length can throw for a
        // malformed path, a missing file or denied access, and the catch below handles these cases
        // together.
        try
        {
            // The test is strictly greater than. With PdfMaxBytes at 268,435,456 bytes, a file of
            // exactly that size passes and one byte more is rejected.
            return IsTooLarge(new FileInfo(path).Length, max);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // The path is logged at debug level so the skipped check can be traced.
            AppLog.Debug($"Limits.ExceedsSizeLimit: {path}", ex);
            // A length that cannot be read counts as within the limit, so the caller goes on as if
            // the check passed. Exception types not listed in the filter still propagate.
            return false;
        }
    }

    /// <summary>length が max を超えるか。</summary>
    internal static bool IsTooLarge(long length, long max) => length > max;
}
