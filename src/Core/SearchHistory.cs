/*
 * Keeps recent search queries and stores them as JSON in history.json under the app data folder.
 * Only Queries is serialized, because FilePath and Enabled are ignored by JSON, so a loaded
 * instance starts with Enabled false until a caller sets it. Loading enforces a size limit,
 * deserializes and sanitizes, and any failure yields an empty list tied to the same path. Add puts
 * the query at the front, trims the list and saves by writing a temporary file that then replaces
 * or becomes the real one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sylavo.Core
{
    /// <summary>
    /// 既定では OFF。有効化された場合のみ検索履歴を保存・表示する。
    /// </summary>
    public sealed class SearchHistory
    {
        /// <summary>
        /// Caps nesting depth when reading a file that may have been edited outside the app.
        /// </summary>
        private static readonly JsonSerializerOptions ReadOptions = new() { MaxDepth = 32 };

        public List<string> Queries { get; set; } = new();

        [JsonIgnore]
        internal string FilePath { get; private set; } = DefaultPath;

        /// <summary>管理者設定（機能スイッチ）。OFF の間は保存と表示をしない。</summary>
        [JsonIgnore]
        public bool Enabled { get; set; } = false;

        internal static string DefaultPath => Path.Combine(AppInfo.DataFolder, "history.json");

        public static SearchHistory Load() => LoadFrom(DefaultPath);

        /// <summary>
        /// Always returns an instance whose FilePath is the given path. The deserialized object
        /// would carry DefaultPath instead, which is why only its Queries are copied across.
        /// </summary>
        internal static SearchHistory LoadFrom(string path)
        {
            var empty = new SearchHistory { FilePath = path };
            if (!File.Exists(path)) return empty;
            try
            {
                var size = new FileInfo(path).Length;
                // The length is checked before the whole file is read into memory.
                if (size > Limits.SearchHistoryMaxBytes)
                {
                    AppLog.Warn("SearchHistory.Load.SizeLimit", $"file size {size} exceeds limit {Limits.SearchHistoryMaxBytes}: {path}");
                    return empty;
                }
                var json = File.ReadAllText(path);
                var loaded = JsonSerializer.Deserialize<SearchHistory>(json, ReadOptions);
                if (loaded is null)
                {
                    AppLog.Warn("SearchHistory.Load", $"deserialize returned null: {path}");
                    return empty;
                }
                empty.Queries = Sanitize(loaded.Queries);
                return empty;
            }
            catch (Exception ex) { AppLog.Warn("SearchHistory.Load", ex); return empty; }
        }

        /// <summary>
        /// Drops blank and over-long entries and ordinal duplicates, then stops at
        /// SearchHistoryMax. For example, ["a", " ", "a", "B", "b"] becomes ["a", "B", "b"],
        /// because comparison is case-sensitive.
        /// </summary>
        private static List<string> Sanitize(List<string>? items)
        {
            var result = new List<string>(Limits.SearchHistoryMax);
            if (items is null) return result;
            foreach (var q in items)
            {
                if (string.IsNullOrWhiteSpace(q)) continue;
                if (q.Length > Limits.SearchQueryMaxChars) continue;
                if (result.Contains(q, StringComparer.Ordinal)) continue;
                result.Add(q);
                if (result.Count >= Limits.SearchHistoryMax) break;
            }
            return result;
        }

        /// <returns>保存したら true。無効化中または空文字なら false（テスト容易性のため戻り値を返す）</returns>
        public bool Add(string query)
        {
            if (!Enabled) return false;
            if (string.IsNullOrWhiteSpace(query)) return false;
            if (query.Length > Limits.SearchQueryMaxChars) return false;
            // Removing the first equal entry and inserting at index 0 moves a repeated query to
            // the front. For example, ["x", "y"] plus "y" gives ["y", "x"].
            Queries.Remove(query);
            Queries.Insert(0, query);
            // Trimming from the tail keeps the newest SearchHistoryMax queries.
            if (Queries.Count > Limits.SearchHistoryMax) Queries.RemoveRange(Limits.SearchHistoryMax, Queries.Count - Limits.SearchHistoryMax);
            Save();
            return true;
        }

        /// <summary>
        /// When disabled, the drop-down shows only the notice text.
        /// </summary>
        internal static IReadOnlyList<string> BuildDropDownItems(
            bool enabled, IReadOnlyList<string> queries, string disabledNotice)
            => enabled ? queries.ToArray() : new[] { disabledNotice };

        /// <summary>
        /// Runs regardless of Enabled, and also deletes a leftover temporary file.
        /// </summary>
        public void Clear()
        {
            Queries.Clear();
            try
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
                var tmp = FilePath + ".tmp";
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            catch (Exception ex) { AppLog.Warn("SearchHistory.Clear", ex); }
        }

        private void Save()
        {
            try
            {
                // An empty list deletes the file instead of writing an empty one.
                if (Queries.Count == 0) { Clear(); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // 一時ファイルへ書いてから Replace/Move で置き換える
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                // File.Replace needs an existing destination, so the first save moves the
                // temporary file into place.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
            catch (Exception ex) { AppLog.Warn("SearchHistory.Save", ex); }
        }
    }
}
