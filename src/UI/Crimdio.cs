/*
 * Carries one search's settings from the view and wires them to the concrete searchers.
 * SearchOptions holds the flags and derives a SearchScope from its six target-group switches plus
 * the disabled search contents. SearchBackends holds replaceable delegates. Each one calls a
 * searcher with fields read from the options and reports matches, locked files and skips through a
 * SearchSink's callbacks. The local-file backends run their searcher on the thread pool under the
 * caller's token, while the Google backends take a UserCredential as their first argument and call
 * the async searchers directly.
 */
using Google.Apis.Auth.OAuth2;
using Microsoft.Web.WebView2.Core;
using Sylavo.Core;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Drawing.Printing;


using System.IO.Compression;
using System.Windows.Forms;
using Sylavo.UI;


#pragma warning disable CA1416 // Only supported on windows
#nullable enable

namespace Sylavo.UI;

/// <summary>
/// 検索条件。View の運び箱であり、Core へ渡す形へここで組み直す。
/// 条件の判定そのものは Core の <see cref="SearchScope"/> に一本化している。
/// </summary>
public class SearchOptions {
    /// <summary>
    /// Folder and Query are required, so every object initializer must set both. Folder is read
    /// only by the Name backend; the per-file backends receive a path instead.
    /// </summary>
    public required string Folder { get; init; }
    public required string Query { get; init; }
    /// <summary>
    /// On by default, so subfolders are included unless turned off. It is forwarded only to
    /// NameSearcher.Search.
    /// </summary>
    public bool Recursive { get; init; } = true;
    public bool ExactMatch { get; init; }
    public bool CaseSensitive { get; init; }
    /// <summary>
    /// Each backend passes this value negated. For example, DistinguishWidth = false reaches the
    /// searchers as true.
    /// </summary>
    public bool DistinguishWidth { get; init; }
    public bool UnifyKana { get; init; }
    public bool UseRegex { get; init; }

    /// <summary>検索対象の種別。既定はすべて有効。</summary>
    public bool SearchCells { get; init; } = true;
    /// <summary>
    /// These default-on switches are combined with DisabledSearchContents into Scope. Doc and
    /// GSheet also receive some of them directly, alongside Scope.
    /// </summary>
    public bool SearchShapes { get; init; } = true;
    public bool SearchComments { get; init; } = true;
    public bool SearchFormulas { get; init; } = true;
    public bool SearchAuxParts { get; init; } = true;
    public bool SearchHidden { get; init; } = true;
    public IReadOnlyCollection<string> DisabledSearchContents { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> DisabledTargets { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> CustomTextExtensions { get; init; } = Array.Empty<string>();

    /// <summary>対象にするファイル種別キー ("table"/"doc"/"text" など)。
    /// 既定は表計算・Word・テキスト。</summary>
    public IReadOnlyCollection<string> SearchKinds { get; init; } = new[] { "table", "doc", "text" };

    /// <summary>クラウド上にしか実体の無いファイルを検索対象から外す。</summary>
    public bool SkipCloudOnlyFiles { get; init; } = true;

    /// <summary>画像 OCR に開放する言語カテゴリ。既定は CJK。</summary>
    public Core.Ocr.OcrLanguage OcrLanguages { get; init; } = Core.Ocr.OcrLanguage.Cjk;

    /// <summary>画像ファイル (.png/.jpg/...) を検索対象に含めるか。</summary>
    public bool SearchImageFiles { get; init; } = true;

    /// <summary>
    /// 各対象グループと無効化した検索内容から <see cref="SearchScope"/> を作る。
    /// </summary>
    public SearchScope Scope => SearchScope.FromGroups(
        SearchCells, SearchShapes, SearchComments, SearchFormulas, SearchAuxParts, SearchHidden, DisabledSearchContents);
    /// <summary>
    /// Defaults to false. While it is false, the Excel and Doc backends pass null instead of
    /// sink.ImageFound, so no images are collected from workbooks or documents.
    /// </summary>
    public bool OcrActive { get; init; }
    public bool OcrCacheEnabled { get; init; }
}
/// <summary>
/// Google のファイルで検索できなかったもの。理由キーと対象アカウントを持つ。
/// </summary>
public record GoogleFileFailure(string FilePath, string ReasonKey, GoogleAccount? Account = null) {
    /// <summary>
    /// Takes only the last path segment, so "C:\work\plan.gsheet" yields "plan.gsheet".
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);
}
/// <summary>
/// スキップしたファイルとその理由キー。
/// </summary>
public record SkippedFile(string FilePath, string ReasonKey);

/// <summary>
/// OCR 画像検索の結果サマリ。ファイル単位のスキップ (<see cref="SkippedFile"/>) とは
/// 分母が違う (ページ/画像単位) ので別に持つ。
/// </summary>
public readonly record struct OcrSearchOutcome(int NotAnalyzed, int Unreadable, bool Unavailable);

/// <summary>
/// 1 回の検索が Form へ伝えるコールバック一式。
/// </summary>
internal sealed record SearchSink(
    Action<Sylavo.Core.Models.SearchResult> SheetMatch,
    Action<Sylavo.Core.Models.TextSearchResult> TextMatch,
    Action<Sylavo.Core.Models.DocSearchResult> DocMatch,
    Action<string> Locked,
    Action<string, string> Skipped,
    // OCR 検索時に画像を見つけるたびに呼ぶ。null なら画像を集めない。
    Action<Sylavo.Core.Ocr.ImageRef>? ImageFound = null);

/// <summary>
/// 検索本体の差し込み口。既定は実物を使い、置き換えたい側だけが init で差し替える。
/// </summary>
internal sealed class SearchBackends {
    /// <summary>
    /// Unlike the other delegates, this one has no working default, so any caller that invokes it
    /// must supply one through init.
    /// </summary>
    public Func<Sylavo.Core.Ocr.ImageRef, CancellationToken, Sylavo.Core.Ocr.OcrImageLoadResult> LoadImage { get; init; } = null!;

    /// <summary>
    /// A shared instance built with every default. Because all the delegates are init-only, it
    /// cannot be changed after construction.
    /// </summary>
    public static SearchBackends Default { get; } = new();

    /// <summary>対象の回収。</summary>
    public Func<ScanTargetOptions, Action<string>?, CancellationToken, ScanTargetResult> Collect { get; init; }
        = (o, onCloudOnly, t) => ScanTargetCollector.Collect(o, onCloudOnly, t);

    /// <summary>
    /// Task.Run receives the token, so a search cancelled before it starts never runs. The image
    /// callback is passed only while OcrActive is true.
    /// </summary>
    public Func<string, SearchOptions, SearchSink, CancellationToken, Task> Excel { get; init; }
        = (file, options, sink, t) => Task.Run(() =>
            ExcelSearcher.SearchFile(file, options.Query, options.ExactMatch, options.CaseSensitive, !options.DistinguishWidth,
                        options.UseRegex, options.Scope, sink.SheetMatch, sink.Locked, sink.Skipped, t, options.UnifyKana,
                        options.OcrActive ? sink.ImageFound : null), t);
    /// <summary>
    /// Unlike the Excel and Doc backends, this one is never given sink.ImageFound.
    /// </summary>
    public Func<string, SearchOptions, SearchSink, CancellationToken, Task> Text { get; init; }
        = (file, options, sink, t) => Task.Run(() =>
            TextSearcher.SearchFile(file, options.Query, options.ExactMatch, options.CaseSensitive, !options.DistinguishWidth,
                        options.UseRegex, sink.TextMatch, sink.Locked, sink.Skipped, t, options.UnifyKana, options.Scope), t);
    /// <summary>
    /// SearchShapes, SearchComments and SearchAuxParts are passed separately in addition to Scope.
    /// </summary>
    public Func<string, SearchOptions, SearchSink, CancellationToken, Task> Doc { get; init; }
        = (file, options, sink, t) => Task.Run(() =>
            DocSearcher.SearchFile(file, options.Query, options.ExactMatch, options.CaseSensitive, !options.DistinguishWidth,
                        options.UseRegex, sink.DocMatch, sink.Locked, sink.Skipped, options.SearchShapes, options.SearchComments,
                        t, options.UnifyKana, options.SearchAuxParts, options.Scope,
                        options.OcrActive ? sink.ImageFound : null), t);
    /// <summary>
    /// Every image reference read from the file goes to sink.ImageFound. When that callback is
    /// null, the file is still read but the references are dropped.
    /// </summary>
    public Func<string, SearchOptions, SearchSink, CancellationToken, Task> ImageFile { get; init; }
        = (file, options, sink, t) => Task.Run(() =>
        {
            // The same token is passed here, so cancellation can also stop the enumeration partway
            // through.
            foreach (var imageRef in Core.Ocr.OcrImageLoader.RefsOfImageFile(file, t))
                sink.ImageFound?.Invoke(imageRef);
        }, t);
    /// <summary>
    /// Builds a fresh reader for the requested language set on every call.
    /// </summary>
    public Func<Core.Ocr.OcrLanguage, Core.Ocr.IOcrTextReader> CreateOcrReader { get; init; }
        = langs => new Core.Ocr.OcrEngine(langs);
    public Func<Core.Ocr.OcrCache> OpenOcrCache { get; init; } = Core.Ocr.OcrCache.ForCurrentUser;
    /// <summary>
    /// Matches on names under Folder, honouring Recursive, and reports through its own callback
    /// rather than a SearchSink. Scope is not passed.
    /// </summary>
    public Func<SearchOptions, Action<Sylavo.Core.Models.NameSearchResult>, CancellationToken, Task> Name { get; init; }
        = (options, onMatch, t) => Task.Run(() =>
            NameSearcher.Search(options.Folder, options.Recursive,
                        options.Query, options.ExactMatch, options.CaseSensitive, !options.DistinguishWidth, options.UseRegex,
                        options.UnifyKana, onMatch, t), t);

    // ── Google ──
    /// <summary>
    /// 指定アカウントで、指定スコープへのアクセスを確保する。
    /// </summary>
    public Func<GoogleAccount, IReadOnlyCollection<string>, CancellationToken, Task<GoogleAuth.GoogleAccess>> EnsureGoogleAccess { get; init; }
        = GoogleAuth.EnsureAccessAsync;
    /// <summary>
    /// Uses the same account-and-scope argument shape as EnsureGoogleAccess.
    /// </summary>
    public Func<GoogleAccount, IReadOnlyCollection<string>, CancellationToken, Task> ForgetGoogleFiles { get; init; }
        = GoogleAuth.ForgetFilesAsync;
    /// <summary>
    /// Returns null when no id is found, since its result type is string?.
    /// </summary>
    public Func<string, string?> GoogleDocIdOf { get; init; } = GoogleAuth.ParseDocId;
    /// <summary>
    /// Works per account, so other accounts' cached credentials are left alone.
    /// </summary>
    public Func<GoogleAccount, CancellationToken, Task> InvalidateGoogleCredential { get; init; }
        = GoogleAuth.InvalidateCachedCredentialAsync;
    /// <summary>
    /// Returns GoogleAccount?, so a path without an identifiable account yields null.
    /// </summary>
    public Func<string, GoogleAccount?> GoogleAccountOf { get; init; } = GoogleAuth.AccountOfShortcut;

    // 形式別の口は (credential, ファイルパス, options, sink, ct) で揃える。
    public Func<Google.Apis.Auth.OAuth2.UserCredential, string, SearchOptions, SearchSink, CancellationToken, Task> GSheet { get; init; }
        = (cred, file, options, sink, t)
            => GoogleSheetsSearcher.SearchAsync(cred, file, options.Query, options.ExactMatch,
                                   options.CaseSensitive, !options.DistinguishWidth, options.UseRegex,
                                   sink.SheetMatch, t, options.UnifyKana,
                                   options.SearchFormulas, options.SearchCells, options.SearchComments,
                                   options.Scope, sink.Skipped);
    /// <summary>
    /// The searcher is chosen by extension, compared case-insensitively: "Deck.GSLIDES" goes to
    /// GoogleSlidesSearcher and anything else goes to GoogleDocsSearcher. Both report through
    /// sink.DocMatch, and neither is given Locked or Skipped.
    /// </summary>
    public Func<Google.Apis.Auth.OAuth2.UserCredential, string, SearchOptions, SearchSink, CancellationToken, Task> GDoc { get; init; }
        = (cred, file, options, sink, t) =>
            file.EndsWith(".gslides", StringComparison.OrdinalIgnoreCase)
                ? GoogleSlidesSearcher.SearchAsync(cred, file, options.Query, options.ExactMatch,
                    options.CaseSensitive, !options.DistinguishWidth, options.UseRegex,
                    sink.DocMatch, t, options.UnifyKana, options.SearchAuxParts, options.Scope)
                : GoogleDocsSearcher.SearchAsync(cred, file, options.Query, options.ExactMatch,
                    options.CaseSensitive, !options.DistinguishWidth, options.UseRegex,
                    sink.DocMatch, t, options.UnifyKana, options.SearchAuxParts, options.Scope);
}
