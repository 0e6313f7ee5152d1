/*
 * Builds the set of files a search will read, sorted into table lists (Excel, Google Sheets), a
 * text list and document lists (documents, Google Docs, images), plus one ScannedFile row per
 * distinct path. Collect and CountFiles walk a folder through FileScanner, keep files whose
 * extension is enabled, then clear the lists of kinds not selected. CollectFrom sorts a given path
 * list by extension instead of walking a folder. BuildResult merges all lists into per-path flags
 * and adds unsupported files. Cancellation is checked on entry and then once per
 * CancelCheckInterval entries.
 */
using Sylavo.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Sylavo.Core
{
    public static class ScanTargetCollector
    {
        /// <summary>
        /// Filter and EnumerateUnsupported check the token only when the running entry count is a
        /// multiple of this, so entries 256, 512 and so on trigger a check.
        /// </summary>
        private const int CancelCheckInterval = 256;

        /// <summary>
        /// Supported kinds are enumerated first and unsupported files second; onCloudOnly is passed
        /// through to each FileScanner find call.
        /// </summary>
        public static ScanTargetResult Collect(ScanTargetOptions options, Action<string>? onCloudOnly = null, CancellationToken token = default)
        {
            var (excel, text, doc, gsheet, gdoc) = EnumerateByKind(options, onCloudOnly, token);
            return BuildResult(
                excel,
                text,
                doc,
                gsheet,
                gdoc,
                EnumerateUnsupported(options, token));
        }

        /// <summary>
        /// Classifies caller-supplied paths without touching the file system for listing. Paths are
        /// de-duplicated ignoring case, with the first spelling kept. No unsupported rows are
        /// produced, and the token is not consulted.
        /// </summary>
        public static ScanTargetResult CollectFrom(IEnumerable<string> paths, ScanTargetOptions options)
        {
            var (excelExt, textExt, docExt) = BuildExtensionSets(options);
            var excel = new List<string>();
            var text = new List<string>();
            var doc = new List<string>();
            var gsheet = new List<string>();
            var gdoc = new List<string>();
            var images = new List<string>();
            var imageExt = ImageExtensions(options);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var p in paths)
            {
                if (!seen.Add(p)) continue;
                // Temporary owner files are dropped before any classification.
                if (FileScanner.IsTempOwnerFile(Path.GetFileName(p))) continue;

                var ext = Path.GetExtension(p);
                // The continue keeps a Google Sheets path out of the excel and text checks below.
                // A Google Docs path is handled the same way against the doc extension set.
                if (IsIn(FileScanner.GSheetExtensions, ext))
                {
                    // 種別が切られていれば単一ファイルでもカテゴリ内で判定する
                    if (excelExt.Contains(ext)) gsheet.Add(p);
                    continue;
                }
                if (IsIn(FileScanner.GoogleDocExtensions, ext))
                {
                    if (docExt.Contains(ext)) gdoc.Add(p);
                    continue;
                }

                // 画像はOCR有効かつ有効拡張子
                if (imageExt.Contains(ext)) { images.Add(p); continue; }

                // These three checks are independent. A path whose extension is in more than one
                // set lands in each matching list, and BuildResult later folds them into one row.
                // The text check needs no FileScanner list because textExt already includes the
                // custom extensions.
                if (IsIn(FileScanner.ExcelExtensions, ext) && excelExt.Contains(ext)) excel.Add(p);
                if (textExt.Contains(ext)) text.Add(p);
                if (IsIn(FileScanner.DocExtensions, ext) && docExt.Contains(ext)) doc.Add(p);
            }

            ApplyKindFilter(options.SearchKinds, excel, text, doc, gsheet, gdoc);
            // Images are appended after the kind filter, so only IncludeImages and the OCR switch
            // (through ImageExtensions) decide whether they stay.
            doc.AddRange(images);
            return BuildResult(excel, text, doc, gsheet, gdoc, Array.Empty<(string Path, string ReasonKey)>());
        }

        private static bool IsIn(string[] extensions, string ext)
            => extensions.Contains(ext, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Folds the lists into one flag triple per path, ignoring case. Google Sheets counts as
        /// table and Google Docs as doc; for example, a path in both excel and text gives one row
        /// with T and Txt true. Unsupported paths that are already scanned are dropped, and
        /// repeated unsupported paths keep their first reason. Rows are sorted by file name and
        /// then by full path.
        /// </summary>
        private static ScanTargetResult BuildResult(
            List<string> excel,
            List<string> text,
            List<string> doc,
            List<string> gsheet,
            List<string> gdoc,
            IReadOnlyList<(string Path, string ReasonKey)> unsupported)
        {
            var scanMap = new Dictionary<string, (bool T, bool Txt, bool D)>(StringComparer.OrdinalIgnoreCase);
            foreach (var (list, source) in Sources(excel, text, doc, gsheet, gdoc))
            {
                foreach (var p in list)
                {
                    // A new path starts as (false, false, false). The tuple is a value copy, so it
                    // must be written back on the line below.
                    var cur = scanMap.GetValueOrDefault(p);
                    // Any tag other than "table" or "text" sets the doc flag.
                    if (source == "table") cur.T = true;
                    else if (source == "text") cur.Txt = true;
                    else cur.D = true;
                    scanMap[p] = cur;
                }
            }
            var unsupportedRows = unsupported
                .Where(u => !scanMap.ContainsKey(u.Path))
                .DistinctBy(u => u.Path, StringComparer.OrdinalIgnoreCase)
                .Select(u => new ScannedFile(u.Path, false, false, false, u.ReasonKey));

            return new ScanTargetResult
            {
                ExcelFiles = excel,
                TextFiles = text,
                DocFiles = doc,
                GSheetFiles = gsheet,
                GoogleDocFiles = gdoc,
                ScannedFiles = scanMap.Select(kv => new ScannedFile(kv.Key, kv.Value.T, kv.Value.Txt, kv.Value.D))
                    .Concat(unsupportedRows)
                    .OrderBy(s => s.FileName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                AllPaths = new HashSet<string>(scanMap.Keys, StringComparer.OrdinalIgnoreCase),
            };
        }

        /// <summary>
        /// Unsupported files are not enumerated here, so they are not counted.
        /// </summary>
        public static int CountFiles(ScanTargetOptions options, CancellationToken token = default)
        {
            var (excel, text, doc, gsheet, gdoc) = EnumerateByKind(options, null, token);
            // 検索本体(FileScanner)と同じ集合同士の和なので件数は一致する。OneDrive/クラウド解決は
            // 行わない（件数は省略可能な表示値であり、検索対象の集合を書き換えない方針に従う）。
            // 重複は大文字小文字を無視して除く。FileScanner.MergeAndDeduplicateがOrdinalIgnoreCaseで
            // 重複除去するのと同じ基準にしないと、大小文字だけが違う同一ファイルを二重に数えてしまう。
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (list, _) in Sources(excel, text, doc, gsheet, gdoc))
                foreach (var p in list) seen.Add(p);
            return seen.Count;
        }

        /// <summary>
        /// Tags each list with the category that BuildResult turns into a flag.
        /// </summary>
        private static (List<string> List, string Source)[] Sources(
            List<string> excel, List<string> text, List<string> doc, List<string> gsheet, List<string> gdoc)
            => new[] { (excel, "table"), (text, "text"), (doc, "doc"), (gsheet, "table"), (gdoc, "doc") };

        /// <summary>
        /// Each FileScanner call walks the folder separately and is then narrowed to the enabled
        /// extensions. Google Sheets uses the table set and Google Docs the doc set, and both are
        /// skipped entirely unless Google is enabled. The image walk runs only when ImageExtensions
        /// returns a non-empty set.
        /// </summary>
        private static (List<string> Excel, List<string> Text, List<string> Doc, List<string> GSheet, List<string> GDoc)
            EnumerateByKind(ScanTargetOptions options, Action<string>? onCloudOnly, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var (excelExt, textExt, docExt) = BuildExtensionSets(options);

            var excel = Filter(FileScanner.FindExcelFiles(options.Folder, options.Recursive, onCloudOnly), excelExt, token);
            var text = Filter(FileScanner.FindTextFiles(options.Folder, options.Recursive, options.CustomTextExtensions, onCloudOnly), textExt, token);
            var doc = Filter(FileScanner.FindDocFiles(options.Folder, options.Recursive, onCloudOnly), docExt, token);
            var imgExt = ImageExtensions(options);
            var images = imgExt.Count > 0
                ? Filter(FileScanner.FindImageFiles(options.Folder, options.Recursive, onCloudOnly), imgExt, token)
                : new List<string>();
            var gsheet = AppFeatures.GoogleEnabled ? Filter(FileScanner.FindGSheetFiles(options.Folder, options.Recursive, onCloudOnly), excelExt, token) : new List<string>();
            var gdoc = AppFeatures.GoogleEnabled ? Filter(FileScanner.FindGoogleDocFiles(options.Folder, options.Recursive, onCloudOnly), docExt, token) : new List<string>();

            ApplyKindFilter(options.SearchKinds, excel, text, doc, gsheet, gdoc);
            doc.AddRange(images);

            return (excel, text, doc, gsheet, gdoc);
        }

        /// <summary>
        /// Keeps a file only when its extension maps to a known unsupported format and that
        /// format's Kind is among the selected SearchKinds. The format's ReasonKey travels into the
        /// ScannedFile row.
        /// </summary>
        private static IReadOnlyList<(string Path, string ReasonKey)> EnumerateUnsupported(ScanTargetOptions options, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var result = new List<(string, string)>();
            var entries = 0;
            foreach (var file in FileScanner.FindUnsupportedFiles(options.Folder, options.Recursive))
            {
                if (++entries % CancelCheckInterval == 0) token.ThrowIfCancellationRequested();
                if (FileScanner.UnsupportedFormats.TryGetValue(Path.GetExtension(file), out var format)
                    && options.SearchKinds.Contains(format.Kind))
                    result.Add((file, format.ReasonKey));
            }
            return result;
        }

        /// <summary>
        /// Gets the enabled extensions for each category with DisabledTargets applied. Custom text
        /// extensions are added after that, so the disabled list does not remove them.
        /// </summary>
        private static (HashSet<string> Excel, HashSet<string> Text, HashSet<string> Doc) BuildExtensionSets(ScanTargetOptions options)
        {
            // 4カテゴリ＋カテゴリ内拡張子で行う
            var disabled = options.DisabledTargets;
            var tableExt = SearchTargets.EnabledExtensions("table", disabled);
            // カスタム拡張子は「文章」扱い
            var textExt = SearchTargets.EnabledExtensions("text", disabled);
            foreach (var raw in options.CustomTextExtensions)
            {
                var ext = FileScanner.NormalizeExtension(raw);
                // Entries that normalize to nothing are skipped.
                if (ext.Length > 0) textExt.Add(ext);
            }

            return (tableExt,
                    textExt,
                    SearchTargets.EnabledExtensions("doc", disabled));
        }

        /// <summary>
        /// Returns an empty set when images are off or OCR is unavailable. With an empty set,
        /// EnumerateByKind skips the image walk and CollectFrom never matches an image.
        /// </summary>
        private static HashSet<string> ImageExtensions(ScanTargetOptions options)
            => options.IncludeImages && AppFeatures.OcrEnabled
                ? SearchTargets.EnabledExtensions("image", options.DisabledTargets)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Clears the lists in place, so callers see the change in their own references. The Google
        /// lists are also cleared whenever Google is disabled, which covers CollectFrom, where no
        /// FileScanner switch is consulted.
        /// </summary>
        private static void ApplyKindFilter(
            IReadOnlyCollection<string> kinds,
            List<string> excel,
            List<string> text,
            List<string> doc,
            List<string> gsheet,
            List<string> gdoc)
        {
            // 種別が指定されていない場合は、screen がパス指定で集めた対象まで暗黙に検索へ含めない。
            if (!kinds.Contains("table")) { excel.Clear(); gsheet.Clear(); }
            if (!kinds.Contains("doc")) { doc.Clear(); gdoc.Clear(); }
            if (!kinds.Contains("text")) text.Clear();
            if (!AppFeatures.GoogleEnabled)
            {
                gsheet.Clear();
                gdoc.Clear();
            }
        }

        /// <summary>
        /// Keeps files whose Path.GetExtension value, including its leading dot, is in the enabled
        /// set; the set's own comparer decides case sensitivity.
        /// </summary>
        private static List<string> Filter(IEnumerable<string> files, HashSet<string> enabled, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var result = new List<string>();
            var entries = 0;
            foreach (var f in files)
            {
                if (++entries % CancelCheckInterval == 0) token.ThrowIfCancellationRequested();
                if (enabled.Contains(Path.GetExtension(f))) result.Add(f);
            }
            return result;
        }
    }
}
