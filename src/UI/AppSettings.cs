/*
 * Holds user preferences and persists them as JSON in settings.json under the app data folder.
 * LoadFrom reads the main file under a size cap, deserializes it, and runs ApplyMigrations and
 * then Normalize. If that fails, it moves the file aside as .corrupt, falls back to the .bak copy
 * and restores it, or otherwise returns defaults, and it reports the path taken through
 * LoadOutcome. SaveTo stamps the version, writes a .tmp file and swaps it in with File.Replace,
 * which keeps the previous file as the backup. AddFolderHistory, the favorite helpers and Update
 * save at once, while the column setters only change memory.
 */
using Sylavo.Core;
using Sylavo.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace Sylavo.Core
{
    /// <summary>
    /// Public read/write properties form the JSON shape. A property missing from an older file
    /// keeps its initializer value, because System.Text.Json only sets the properties it finds.
    /// </summary>
    public class AppSettings
    {
        // 起動画面モード。
        public const string UiModeAdvanced = "advanced";
        /// <summary>
        /// Normalize turns any UiMode other than exactly this string into advanced.
        /// </summary>
        public const string UiModeSimple = "simple";

        /// <summary>
        /// This caps FolderHistory; the most recent folder is first.
        /// </summary>
        private const int MaxFolderHistory = 15;
        private const string BackupSuffix = ".bak";
        private const string CorruptSuffix = ".corrupt";

        // 設定ファイル内のバージョン。項目の意味が壊れるほど変わるときに上げ、
        // そのときは MigrationSteps に直前のバージョンからの変換を足す。
        public const int CurrentSettingsVersion = 1;

        // 新しい版の設定ファイルを古い版のアプリで書き戻して失わないよう退避する印。
        // (例: settings.json.v2.newer)
        internal const string NewerFormatSuffix = ".newer";

        public bool MaximizeExcelOnOpen { get; set; } = false;
        /// <summary>
        /// There is no initializer, so a file without this property gets the enum's default value;
        /// new settings fill it from DetectSystemLanguage instead.
        /// </summary>
        public AppLanguage Language { get; set; }
        public string ThemeKey { get; set; } = "Light";
        public string FontSizeKey { get; set; } = "Standard";
        /// <summary>
        /// A null window position or size means nothing has been saved yet.
        /// </summary>
        public int? WindowLeft { get; set; } = null;
        public int? WindowTop { get; set; } = null;
        public int? WindowWidth { get; set; } = null;
        public int? WindowHeight { get; set; } = null;
        public bool WindowMaximized { get; set; } = false;
        public int SelectedResultTabIndex { get; set; } = 0;
        public bool CellDetailExpanded { get; set; } = false;
        // Google Docs に関する注記を閉じた利用者だけ true。
        public bool HideGDocOpensAtTopNotice { get; set; } = false;
        public bool ExactMatch { get; set; } = false;
        public bool CaseSensitive { get; set; } = false;
        public bool DistinguishWidth { get; set; } = false;
        public bool UnifyKana { get; set; } = false;
        public bool UseRegex { get; set; } = false;
        public int? ContentsWindowWidth { get; set; } = null;
        public int? ContentsWindowHeight { get; set; } = null;
        public bool ContentsNotesExpanded { get; set; } = false;
        public int CellDetailHeight { get; set; } = 140;
        public bool Recursive { get; set; } = true;
        public bool SearchCells { get; set; } = true;
        public bool SearchShapes { get; set; } = true;
        public bool SearchComments { get; set; } = true;
        public bool SearchFormulas { get; set; } = true;
        public bool SearchAuxParts { get; set; } = true;
        public bool SearchHidden { get; set; } = true;
        /// <summary>
        /// Normalize drops null entries from this list and turns a JSON null into an empty list.
        /// </summary>
        public List<string> DisabledSearchContents { get; set; } = new();
        public int ContentsNotesHeight { get; set; } = 120;
        public string ContentsColumn { get; set; } = "Category";
        public string FolderColumnMode { get; set; } = "Name";
        public string CreatedColumnMode { get; set; } = "Date";
        public string ModifiedColumnMode { get; set; } = "Date";
        public bool MdViewerPreviewLeft { get; set; } = true;
        public bool MdViewerSplit { get; set; } = false;
        public bool SaveSearchHistory { get; set; } = false;
        public bool ContextMenuEnabled { get; set; } = false;
        public bool ContextMenuShiftOnly { get; set; } = false;
        public bool AutoFitColumns { get; set; } = true;
        public bool SkipCloudOnlyFiles { get; set; } = true;
        public List<string> FolderHistory { get; set; } = new();
        public List<string> FavoriteFolders { get; set; } = new();
        public List<string> DisabledSearchTargets { get; set; } = new();
        public List<string> CustomTextExtensions { get; set; } = new();
        /// <summary>
        /// Normalize drops entries whose value is null or that ExePathRules.IsAllowed rejects.
        /// </summary>
        public Dictionary<string, string> LaunchApps { get; set; } = new();
        // 結果タブの並び。保存値は欠けていたら規定値で補い、知らない値はここまでに捨てておく。
        public List<string> ResultTabOrder { get; set; } = new(TabOrder.Default);
        // 各結果グリッドの列並び。キー=列グループの表示パス(", "区切り)、値=タグ(TabKeys/SearchHitColumns/ContentsColumns の値)の順。
        // 規定順と同じ並びは正規化で捨てるので、空 Dictionary は「すべて規定順」を表す。
        public Dictionary<string, List<string>> ResultColumnOrder { get; set; } = new();
        // 各結果グリッドで非表示にする列タグ。キー=列グループの表示パス、値=非表示にするタグ。
        // 必須列(IsRequired)とグリッドに存在しないタグは正規化で捨てるので、空 Dictionary は「全列表示」を表す。
        public Dictionary<string, List<string>> ResultHiddenColumns { get; set; } = new();
        // 結果タブごとの非表示設定。
        public List<string> ResultHiddenTabs { get; set; } = new();
        // 起動画面モード。UiModeAdvanced / UiModeSimple。規定は従来の画面(Advanced)。
        public string UiMode { get; set; } = UiModeAdvanced;
        // シンプルモードの「配下を含めて検索する」チェック。既定は ON。
        public bool SimpleRecursive { get; set; } = true;
        // OCR は既定 OFF。
        public bool OcrEnabled { get; set; } = false;
        public bool OcrCacheEnabled { get; set; } = true;
        /// <summary>
        /// Null means unset. Normalize keeps only "cjk" and "ko" and turns an empty result back
        /// into null.
        /// </summary>
        public List<string>? OcrLanguages { get; set; }
        public string TermsAcceptedVersion { get; set; } = "";
        public bool FirstRunGuideDone { get; set; } = false;
        public bool WelcomeShown { get; set; } = false;
        public string TimeLimitLastLaunch { get; set; } = "";
        // 設定ファイル内のバージョン。読んだときに旧い版の項目を変換し(MigrationSteps)、
        // 書くときは現在のバージョンを記す。シリアライズ時は先頭側へ出す。
        [JsonPropertyOrder(-1)]
        public int SettingsVersion { get; set; }
        // 設定ファイルを読めず既定値で作った設定なら true。
        internal bool CreatedNew { get; private set; } = false;

        // 最後に保存したアプリの版。
        [JsonPropertyOrder(-2)]
        public string SavedByAppVersion { get; set; } = string.Empty;

        /// <summary>
        /// It is computed once per process from AppInfo.DataFolder.
        /// </summary>
        private static readonly string SettingsPath =
            Path.Combine(AppInfo.DataFolder, "settings.json");
        private static readonly string BackupPath = SettingsPath + BackupSuffix;

        // 設定ファイル読み込み専用のオプション。入れ子の深さに上限を設ける。
        // SaveTo は別のオプションで書く。
        private static readonly JsonSerializerOptions SettingsReadOptions = new()
        {
            MaxDepth = Limits.SettingsJsonMaxDepth
        };

        // 変換の表。添字 v の要素がバージョン v から v+1 への変換。
        // バージョンを上げるときは末尾に足す(書き足して、書き換えない)。
        internal static readonly IReadOnlyList<Action<AppSettings, JsonObject>> MigrationSteps = new Action<AppSettings, JsonObject>[]
        {
            // 0 → 1: 変換する項目はない。
            (_, _) => { }
        };

        /// <summary>
        /// The folder moves to the front, and the list is trimmed so that with 15 entries already
        /// stored, adding a new one drops the oldest. Blank input returns without saving; every
        /// other call saves.
        /// </summary>
        public void AddFolderHistory(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return;
            // List.Remove uses ordinal, case-sensitive string equality and removes only the first
            // match, so paths that differ only in case are kept as separate entries.
            FolderHistory.Remove(folder);
            FolderHistory.Insert(0, folder);
            if (FolderHistory.Count > MaxFolderHistory)
                FolderHistory.RemoveRange(MaxFolderHistory, FolderHistory.Count - MaxFolderHistory);
            Save();
        }

        /// <summary>
        /// The load outcome is discarded here; Load(out outcome) exposes it.
        /// </summary>
        public static AppSettings Load()
            => Load(out _);

        internal static AppSettings Load(out LoadOutcome outcome)
            => LoadFrom(SettingsPath, out outcome);

        internal static AppSettings LoadFrom(string path, out LoadOutcome outcome)
        {
            var backupPath = path + BackupSuffix;
            var corruptPath = path + CorruptSuffix;
            // A missing file is reported as Ok, not ResetToDefaults; CreatedNew marks the
            // defaults.
            if (!File.Exists(path))
            {
                outcome = LoadOutcome.Ok;
                return new AppSettings { Language = DetectSystemLanguage(), CreatedNew = true };
            }

            try
            {
                // A null result (file too large, or its size couldn't be read) falls through to
                // quarantine just like a parse failure.
                var json = ReadIfWithinLimit(path);
                if (json != null)
                {
                    // A file containing the JSON literal null deserializes to null, which is
                    // handled below.
                    var loaded = JsonSerializer.Deserialize<AppSettings>(json, SettingsReadOptions);
                    if (loaded != null)
                    {
                        outcome = LoadOutcome.Ok;
                        // Migrations run before Normalize, so the migration steps see the values
                        // exactly as loaded.
                        return ApplyMigrations(loaded, json, path).Normalize();
                    }
                    AppLog.Warn("AppSettings.Load", "deserialize returned null: " + path);
                }
            }
            catch (Exception ex)
            {
                // Read errors and deserialization errors, including going past MaxDepth, are
                // logged and treated as a corrupt file.
                AppLog.Warn("AppSettings.Load", ex);
            }

            // 壊れた本体を隔離してからバックアップを試す。
            QuarantineCorrupt(path, corruptPath);

            // 本体が壊れていたときだけバックアップへ切り替える
            if (File.Exists(backupPath))
            {
                try
                {
                    // The backup is subject to the same size cap as the main file.
                    var json = ReadIfWithinLimit(backupPath);
                    if (json != null)
                    {
                        var loaded = JsonSerializer.Deserialize<AppSettings>(json, SettingsReadOptions);
                        if (loaded != null)
                        {
                            // 次回起動で本体を再読み込みしなくて済むよう、本体を復元しておく
                            try { File.Copy(backupPath, path, overwrite: true); }
                            catch (Exception ex) { AppLog.Warn("AppSettings.Load.RestoreCopy", ex); }
                            // The outcome stays RecoveredFromBackup even if restoring the copy
                            // failed.
                            outcome = LoadOutcome.RecoveredFromBackup;
                            // 参照はバックアップ(null 検査済みの json)。先頭で隔離へ移動した path は読めない
                            return ApplyMigrations(loaded, json, backupPath).Normalize();
                        }
                        AppLog.Warn("AppSettings.Load.Backup", "deserialize returned null: " + backupPath);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Warn("AppSettings.Load.Backup", ex);
                }
            }

            // This is reached when the backup is missing, too large, unreadable or null. If
            // quarantine moved the main file away, the next SaveTo finds no file at path and uses
            // File.Move, so no backup is created on that save.
            outcome = LoadOutcome.ResetToDefaults;
            return new AppSettings { Language = DetectSystemLanguage(), CreatedNew = true };
        }

        // 異常に大きいファイルを ReadAllText で読んでメモリを大量に消費しないよう上限を設ける
        private static string? ReadIfWithinLimit(string path)
        {
            try
            {
                var length = new FileInfo(path).Length;
                if (length > Limits.SettingsMaxBytes)
                {
                    AppLog.Warn("AppSettings.Load.SizeLimit",
                        $"file size {length} exceeds limit {Limits.SettingsMaxBytes}: {path}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("AppSettings.Load.SizeLimit", ex);
                return null;
            }
            // Exceptions from this read are not caught here; they reach the caller's catch in
            // LoadFrom.
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Only the latest corrupt copy is kept, because any earlier one is deleted first. Failures
        /// are logged and loading continues.
        /// </summary>
        private static void QuarantineCorrupt(string path, string corruptPath)
        {
            try
            {
                // File.Move は宛先が既存だと IOException。前回の退避分で埋まっていると
                // 壊れた本体が残って次回起動でも同じ失敗を繰り返すため、先に消してから移す。
                if (File.Exists(corruptPath))
                {
                    File.Delete(corruptPath);
                }
                // After a successful move the main path no longer exists, which lets the backup
                // restore copy and a later SaveTo recreate it.
                File.Move(path, corruptPath);
            }
            catch (Exception ex) { AppLog.Warn("AppSettings.Load.Quarantine", ex); }
        }

        /// <summary>
        /// It only pushes values to the locale, theme and font managers; it doesn't save.
        /// </summary>
        public void Apply()
        {
            LocaleManager.SetLanguage(Language);
            ThemeManager.SetTheme(ThemeKey);
            UiFont.ApplyScale(UiFont.ScaleFromKey(FontSizeKey));
        }

        // ************* 初回起動時に使用する OS に合わせた言語判定 *************
        private static AppLanguage DetectSystemLanguage()
        {
            // The current UI culture name, for example "ja-JP", decides the language of a
            // first-run settings object.
            return DetectSystemLanguage(System.Globalization.CultureInfo.CurrentUICulture.Name);
        }

        // 言語タグから既定の言語を選ぶ。台湾・香港・マカオの繁体字を簡体字へ落とさない。
        internal static AppLanguage DetectSystemLanguage(string name)
        {
            // Checks run in order and the first match wins. "ja-JP" gives Japanese; "zh-Hant-TW"
            // and "zh-HK" give Traditional Chinese; "zh-CN" and "zh-SG" give Simplified Chinese;
            // "ko-KR" gives Korean; and "fr-FR" or an empty name gives English.
            if (name.StartsWith("ja", StringComparison.OrdinalIgnoreCase)) return AppLanguage.Japanese;
            // 中国語は繁体字(台湾・香港・マカオ)を先に優先してゆるく判定する
            if (name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
                || name.Equals("zh-TW", StringComparison.OrdinalIgnoreCase)
                || name.Equals("zh-HK", StringComparison.OrdinalIgnoreCase)
                || name.Equals("zh-MO", StringComparison.OrdinalIgnoreCase))
            {
                return AppLanguage.ChineseTraditional;
            }
            if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return AppLanguage.ChineseSimplified;
            if (name.StartsWith("ko", StringComparison.OrdinalIgnoreCase)) return AppLanguage.Korean;
            return AppLanguage.English;
        }

        private void Save()
        {
            SaveTo(SettingsPath, BackupPath);
        }

        /// <summary>
        /// Failures are logged, not thrown, so callers can't tell whether a save succeeded.
        /// </summary>
        internal void SaveTo(string path, string backupPath)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var temp = path + ".tmp";
                // Stamping happens before serializing, so the file records the current format and
                // app version; the in-memory object is changed too.
                StampVersion();
                // These are fresh options with indentation, so the MaxDepth cap in
                // SettingsReadOptions applies only when reading.
                File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                if (File.Exists(path))
                {
                    // File.Replace moves the existing file to backupPath and the temp file into
                    // path, so the backup always holds the previously saved settings.
                    File.Replace(temp, path, backupPath);
                }
                else
                {
                    // On a first save, or after quarantine, a plain move is used and no backup is
                    // made.
                    File.Move(temp, path);
                }
            }
            catch (Exception ex) { AppLog.Warn("AppSettings.Save", ex); }
        }

        public FavoriteToggleResult ToggleFavoriteFolder(string folder)
        {
            var result = FolderFavorites.Toggle(FavoriteFolders, folder);
            // 追加・削除したときだけ保存する。
            if (result is FavoriteToggleResult.Added or FavoriteToggleResult.Removed)
            {
                Save();
            }
            return result;
        }

        /// <summary>
        /// It saves only when FolderFavorites.Remove reports that something was removed.
        /// </summary>
        public bool RemoveFavoriteFolder(string folder)
        {
            if (!FolderFavorites.Remove(FavoriteFolders, folder))
            {
                return false;
            }
            Save();
            return true;
        }

        /// <summary>
        /// It saves even if mutate changed nothing. If mutate throws, the exception propagates and
        /// nothing is saved.
        /// </summary>
        public void Update(Action<AppSettings> mutate)
        {
            mutate(this);
            Save();
        }

        // 古い設定を正準形へそろえ、知らない値を捨てる。未知の値は UI に存在しない選択として残るより
        // 無効にする方が扱いやすい。利用者が書いた本当の順序は捨てない。
        public AppSettings Normalize()
        {
            // CleanList drops null entries and replaces a null list with an empty one.
            FolderHistory = CleanList(FolderHistory);
            FavoriteFolders = CleanList(FavoriteFolders);
            DisabledSearchTargets = CleanList(DisabledSearchTargets);
            CustomTextExtensions = CleanList(CustomTextExtensions);
            DisabledSearchContents = CleanList(DisabledSearchContents);
            // ToList gives the property its own mutable list.
            ResultTabOrder = TabOrder.Normalize(ResultTabOrder).ToList();
            ResultColumnOrder = NormalizeColumnOrders(ResultColumnOrder);
            ResultHiddenColumns = NormalizeHiddenColumns(ResultHiddenColumns);
            ResultHiddenTabs = TabVisibility.Normalize(ResultHiddenTabs).ToList();
            // The comparison is ordinal, so "Simple" with a capital letter also becomes advanced.
            UiMode = UiMode == UiModeSimple ? UiModeSimple : UiModeAdvanced;
            if (OcrLanguages is not null)
            {
                // For example, ["ko", "en", "ko"] becomes ["ko"], and ["en"] becomes null;
                // Distinct keeps the first occurrence order.
                var allow = CleanList(OcrLanguages)
                    .Where(v => v == "cjk" || v == "ko")
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                OcrLanguages = allow.Count > 0 ? allow : null;
            }
            FolderColumnMode = ResultColumnModes.NormalizeFolder(FolderColumnMode);
            CreatedColumnMode = ResultColumnModes.NormalizeDate(CreatedColumnMode);
            ModifiedColumnMode = ResultColumnModes.NormalizeDate(ModifiedColumnMode);
            // A null dictionary from JSON is replaced, and null values are dropped before the
            // allow check reads each value.
            LaunchApps = LaunchApps == null
                ? new Dictionary<string, string>()
                : LaunchApps.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);
            // 起動を許可しない値をここで無効化する。
            foreach (var bad in LaunchApps.Where(kv => !ExePathRules.IsAllowed(kv.Value)).ToList())
            {
                // Removing inside the loop is allowed because the loop iterates over a ToList
                // snapshot.
                LaunchApps.Remove(bad.Key);
                string shown;
                try
                {
                    // Whitespace is trimmed and then quotes, so "\"C:\\x\\tool.exe\" " logs as
                    // tool.exe.
                    shown = Path.GetFileName(bad.Value.Trim().Trim('"')); // ファイル名だけ(フォルダ名はログに出さない)
                }
                // 不正な値では GetFileName が投げることがある
                catch (ArgumentException)
                {
                    shown = "(invalid)";
                }
                AppLog.Warn("AppSettings.Normalize", $"起動アプリ設定を無効化: {bad.Key} {shown}");
            }
            return this;
        }

        /// <summary>
        /// Unknown grid keys, null lists and orders equal to the default are dropped; the rest go
        /// through ColumnOrder.Normalize. The result uses an ordinal comparer.
        /// </summary>
        private static Dictionary<string, List<string>> NormalizeColumnOrders(
            Dictionary<string, List<string>>? orders)
        {
            var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            if (orders == null)
            {
                return result;
            }
            foreach (var kv in orders)
            {
                if (ColumnOrder.IsKnownGrid(kv.Key) && kv.Value != null && !ColumnOrder.IsDefault(kv.Key, kv.Value))
                {
                    result[kv.Key] = ColumnOrder.Normalize(kv.Key, kv.Value).ToList();
                }
            }
            return result;
        }

        /// <summary>
        /// This changes memory only, so a caller that wants it persisted must save, for example
        /// through Update. A default order removes the key, keeping the dictionary minimal. Unknown
        /// grid keys are not checked here but are dropped by Normalize on the next load.
        /// </summary>
        public void SetResultColumnOrder(string gridKey, IEnumerable<string> order)
        {
            ResultColumnOrder ??= new Dictionary<string, List<string>>();
            if (ColumnOrder.IsDefault(gridKey, order))
            {
                ResultColumnOrder.Remove(gridKey);
                return;
            }
            ResultColumnOrder[gridKey] = ColumnOrder.Normalize(gridKey, order).ToList();
        }

        /// <summary>
        /// This changes memory only. An empty normalized list removes the key, which means all
        /// columns are shown.
        /// </summary>
        public void SetResultHiddenColumns(string gridKey, IEnumerable<string> hidden)
        {
            ResultHiddenColumns ??= new Dictionary<string, List<string>>();
            var normalized = ColumnVisibility.Normalize(gridKey, hidden);
            if (normalized.Count == 0)
            {
                ResultHiddenColumns.Remove(gridKey);
                return;
            }
            ResultHiddenColumns[gridKey] = normalized.ToList();
        }

        /// <summary>
        /// This filters like NormalizeColumnOrders, except an entry is dropped when nothing is left
        /// to hide rather than when it matches the default.
        /// </summary>
        private static Dictionary<string, List<string>> NormalizeHiddenColumns(
            Dictionary<string, List<string>>? hidden)
        {
            var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            if (hidden == null)
            {
                return result;
            }
            foreach (var kv in hidden)
            {
                if (ColumnOrder.IsKnownGrid(kv.Key) && kv.Value != null)
                {
                    var normalized = ColumnVisibility.Normalize(kv.Key, kv.Value);
                    if (normalized.Count > 0)
                    {
                        result[kv.Key] = normalized.ToList();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// For example, ["a", null, "b"] becomes ["a", "b"], and null becomes an empty list.
        /// </summary>
        private static List<string> CleanList(List<string>? list) =>
            list?.Where(s => s != null).ToList() ?? new List<string>();

        // 保存する直前に現在の版を記す。
        private void StampVersion()
        {
            SettingsVersion = CurrentSettingsVersion;
            SavedByAppVersion = AppInfo.Version;
        }

        // いまの型より新しい版で書かれた設定ファイルは、未知の項目が逆シリアライズで欠け落ちるため、
        // 保存し直して壊す前に .newer として退避しておく。読み込んだ設定はそのまま使う。
        internal static AppSettings ApplyMigrations(AppSettings loaded, string json, string path)
            => ApplyMigrations(loaded, json, path, MigrationSteps, CurrentSettingsVersion);

        // steps・current は移行試験に変換を差し込むための差し口。本番の表は MigrationSteps
        internal static AppSettings ApplyMigrations(AppSettings loaded, string json, string path, IReadOnlyList<Action<AppSettings, JsonObject>> steps, int current)
        {
            // A newer file is copied aside and returned without running any steps or lowering its
            // version. The copy matters because SaveTo stamps CurrentSettingsVersion, so the next
            // save rewrites the main file in the older format.
            if (loaded.SettingsVersion > current)
            {
                PreserveNewerFormat(path, loaded.SettingsVersion);
                return loaded;
            }

            // A negative version is treated as 0, so migration starts at step 0.
            if (loaded.SettingsVersion < 0)
            {
                loaded.SettingsVersion = 0;
            }

            // The raw object is parsed once, and only if some step runs. All steps share it, so
            // edits made by earlier steps are visible to later ones.
            JsonObject? raw = null;
            // The loop is bounded by both current and steps.Count. Version 0 with current 1 and
            // one step runs steps[0] and ends at version 1; if the table is shorter than current,
            // the version stops at steps.Count.
            for (int v = loaded.SettingsVersion; v < current && v < steps.Count; v++)
            {
                // The file's own text is parsed, not the deserialized object, so steps can read
                // properties the current type doesn't have.
                raw ??= ParseRaw(json);
                steps[v](loaded, raw);
                loaded.SettingsVersion = v + 1;
            }
            return loaded;
        }

        /// <summary>
        /// Only a JsonException is caught; it yields an empty object, so loading continues.
        /// </summary>
        private static JsonObject ParseRaw(string json)
        {
            try
            {
                // 読み込みと同じ深さ上限で解析する。最上位がオブジェクトでなければ空として扱う。
                return JsonNode.Parse(json, documentOptions: new() { MaxDepth = Limits.SettingsJsonMaxDepth }) as JsonObject
                    ?? new JsonObject();
            }
            catch (JsonException ex)
            {
                AppLog.Warn("AppSettings.Migrate.Parse", ex);
                return new JsonObject();
            }
        }

        /// <summary>
        /// For example, "settings.json" at version 3 becomes "settings.json.v3.newer".
        /// </summary>
        internal static string NewerFormatPath(string path, int version)
            => $"{path}.v{version}{NewerFormatSuffix}";

        // 新しい版の設定ファイルを版番号付きの名前で複製して残す
        private static void PreserveNewerFormat(string path, int version)
        {
            // path is whichever file was actually loaded, the main file or the backup.
            var preserved = NewerFormatPath(path, version);
            AppLog.Warn("AppSettings.Load.NewerFormat",
                $"settings format {version} is newer than {CurrentSettingsVersion}; preserved as {preserved}");
            try
            {
                // 同じ版の退避が既にあれば上書きしない
                if (!File.Exists(preserved))
                {
                    // File.Copy without overwrite keeps the first preserved copy of each version;
                    // the existence check above avoids the exception an existing target would
                    // raise.
                    File.Copy(path, preserved);
                }
            }
            // 書き込めなくても読み込みは続ける
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("AppSettings.Load.NewerFormat.Copy", ex);
            }
        }
    }
}
