/*
 * Writes timestamped log entries to one file per local day in a "logs" folder under the app data
 * folder, dropping entries above a level threshold that is read from an environment variable once
 * per process. Every public logging method funnels into Write, which builds the text outside the
 * lock. Under a single lock, Write then creates the folder, prunes old files on the first
 * attempted write, and appends with short retries on IOException. A successful append resets a
 * shared failure counter. Once more than MaxConsecutiveFailures appends fail in a row, _broken is
 * set and every later call returns at once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace Sylavo.Core
{
    // アプリの動作ログをファイルへ出力する共通ロガー。
    public static class AppLog
    {
        /// <summary>
        /// Levels compare as numbers, so an entry is written when its level is at or below the
        /// threshold; for example, a threshold of Info writes Error, Warn and Info but not Debug.
        /// None is never written, and a None threshold turns logging off.
        /// </summary>
        public enum Level
        {
            None,
            Error,
            Warn,
            Info,
            Debug,
        }

        /// <summary>
        /// During the single cleanup pass, files whose last write time is older than this many days
        /// are deleted.
        /// </summary>
        private const int RetentionDays = 7;
        /// <summary>
        /// It is set before cleanup runs, inside the lock, so cleanup runs at most once per process
        /// even if it throws.
        /// </summary>
        private static bool _cleaned;

        // 末尾追記の一時的な共有違反を待って再試行する回数(3回リトライ=計4回)。
        private const int MaxWriteRetries = 3;
        private const int RetryIntervalMs = 50;
        /// <summary>
        /// ShouldDisable compares with &gt;, so the 21st consecutive failed write disables the
        /// logger, not the 20th.
        /// </summary>
        internal const int MaxConsecutiveFailures = 20;
        /// <summary>
        /// It is only touched inside Sync and counts failed appends since the last success.
        /// </summary>
        private static int _consecutiveFailures;
        /// <summary>
        /// IsEnabled reads this without the lock, which is why Write checks it again inside Sync.
        /// </summary>
        private static bool _broken;

        // I/O 系の例外(一時的な共有違反を含む)は待って再試行する価値がある。
        // それ以外(引数不正・権限外・容量不足など)は再試行しても原因が消えないため打ち切る。
        internal static bool ShouldRetry(int attempt, Exception ex)
            => ex is IOException && attempt < MaxWriteRetries;

        /// <summary>
        /// Failures 1 through 20 keep logging alive; 21 returns true.
        /// </summary>
        internal static bool ShouldDisable(int consecutiveFailures)
            => consecutiveFailures > MaxConsecutiveFailures;

        /// <summary>
        /// EnvVarName is declared above Threshold so that, under textual static initialization
        /// order, ReadThreshold already sees it set.
        /// </summary>
        public static string EnvVarName { get; } = $"{AppInfo.StorageId.ToUpperInvariant()}_LOG";
        private static readonly object Sync = new();
        /// <summary>
        /// The threshold is fixed for the life of the process; changing the variable after startup
        /// has no effect.
        /// </summary>
        private static readonly Level Threshold = ReadThreshold();
        // BOM を付けると中身を読んだり結合したりするときに先頭へ紛れる。
        private static readonly UTF8Encoding Utf8NoBom = new(false);

        // 環境変数が読めない場合でも例外を外へ出さず、記録していない扱いにする。
        private static Level ReadThreshold()
        {
            string? raw;
            try
            {
                raw = Environment.GetEnvironmentVariable(EnvVarName);
            }
            catch (SecurityException)
            {
                return Level.None;
            }
            // Matching ignores case and surrounding whitespace, so " Warning " gives Warn. An
            // unset, empty or unrecognized value gives None, which disables logging.
            return (raw ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "error" => Level.Error,
                "warn" or "warning" => Level.Warn,
                "info" => Level.Info,
                "debug" => Level.Debug,
                _ => Level.None,
            };
        }

        // level で指定した日常ログが環境変数の閾値で出力されるかを返す。
        // 重いログの組み立て(画像保存・Base64 エンコードなど)を、記録しない場合はスキップするのに使う。
        public static bool IsEnabled(Level level)
            => !_broken && level != Level.None && level <= Threshold;

        /// <summary>
        /// Each overload passes either a message or an exception and leaves the other null.
        /// </summary>
        public static void Error(string context, Exception ex) => Write(Level.Error, context, null, ex);
        public static void Error(string context, string message) => Write(Level.Error, context, message, null);
        public static void Warn(string context, Exception ex) => Write(Level.Warn, context, null, ex);
        public static void Warn(string context, string message) => Write(Level.Warn, context, message, null);
        public static void Info(string context, Exception ex) => Write(Level.Info, context, null, ex);
        public static void Info(string context, string message) => Write(Level.Info, context, message, null);
        public static void Debug(string context, Exception ex) => Write(Level.Debug, context, null, ex);
        public static void Debug(string context, string message) => Write(Level.Debug, context, message, null);
        // レベルを引数にする形。呼び出しコードをレベルで書き分けるときはこちらを使う。
        public static void Log(Level level, string context, string message, Exception? ex = null)
            => Write(level, context, message, ex);

        private static void Write(Level level, string context, string? message, Exception? ex)
        {
            // できるだけ早い段階で閾値チェックする。呼び出し側が先に文字列を組み立てるため、
            // ここだけしか守れない重いログは、IsEnabled で呼ぶ側を守る前提がある。
            if (!IsEnabled(level))
            {
                return;
            }

            // The entry is assembled before taking the lock, so the locked section only does file
            // work.
            var sb = new StringBuilder();
            // The level name is upper-cased and padded to five characters, so "INFO " and "WARN "
            // line up with "ERROR" and "DEBUG".
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
              .Append(" [").Append(level.ToString().ToUpperInvariant().PadRight(5)).Append("] ")
              .Append(context);
            if (!string.IsNullOrEmpty(message))
            {
                sb.Append(" - ").Append(message);
            }
            if (ex != null)
            {
                sb.Append(" - ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);
                // Only Error and Warn entries get a stack trace; Info and Debug entries show just
                // the exception type name and message.
                if (level <= Level.Warn && !string.IsNullOrEmpty(ex.StackTrace))
                {
                    sb.Append('\n').Append(ex.StackTrace);
                }
            }
            // Each entry ends with a bare '\n', whatever the platform's newline is.
            sb.Append('\n');

            lock (Sync)
            {
                // Another thread may have disabled the logger after this call passed IsEnabled.
                if (_broken)
                {
                    return;
                }
                try
                {
                    var dir = Path.Combine(AppInfo.DataFolder, "logs");
                    Directory.CreateDirectory(dir);
                    if (!_cleaned)
                    {
                        _cleaned = true;
                        CleanupOldLogs(dir);
                    }
                    // The file name uses the current local date, which is read separately from the
                    // entry timestamp.
                    var path = Path.Combine(dir, "app-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                    AppendWithRetry(path, sb.ToString());
                    // Any success resets the count, so only an unbroken run of failures can
                    // disable logging.
                    _consecutiveFailures = 0;
                }
                catch (Exception)
                {
                    // Exceptions are swallowed so logging never throws into the caller; this
                    // includes an IOException still failing after every retry.
                    _consecutiveFailures++;
                    if (ShouldDisable(_consecutiveFailures))
                    {
                        _broken = true;
                    }
                }
            }
        }

        private static void AppendWithRetry(string path, string text)
        {
            // The loop ends either by returning or by letting an exception escape. Attempts 0, 1
            // and 2 sleep and retry on IOException, while an IOException on attempt 3, or any
            // other exception type on any attempt, reaches Write's catch.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // FileShare.ReadWrite lets other handles keep the file open for reading or
                    // writing while this one appends.
                    using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    using var sw = new StreamWriter(fs, Utf8NoBom);
                    sw.Write(text);
                    return;
                }
                catch (Exception ex) when (ShouldRetry(attempt, ex))
                {
                    // The sleep happens while Sync is held, so other threads that are logging wait
                    // too, up to about 150 ms per entry.
                    System.Threading.Thread.Sleep(RetryIntervalMs);
                }
            }
        }

        // 古いログを削除する(起動中に1回だけ実行)
        private static void CleanupOldLogs(string dir)
        {
            // Age is judged by each file's last write time, not by the date in its name.
            var cutoff = DateTime.Now.AddDays(-RetentionDays);
            foreach (var file in Directory.GetFiles(dir, "app-*.log"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                    {
                        // Per-file errors are ignored so one locked file doesn't stop the rest. An
                        // exception from GetFiles itself reaches Write's catch and counts as a
                        // failed write.
                        File.Delete(file);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
