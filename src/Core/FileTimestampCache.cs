/*
 * Stores creation and last-write times per path in a process-wide concurrent dictionary whose keys
 * compare case-insensitively. Repeated lookups skip the file system until Clear is called. Read
 * fills an entry on the first Get and returns nulls for missing paths or handled errors. Format
 * renders a value with the invariant culture.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;

namespace Sylavo.Core;

/// <summary>
/// ファイル・フォルダの作成日時と更新日時をパスごとにキャッシュする。
/// </summary>
public static class FileTimestampCache
{
    private const string DateFormat = "yyyy-MM-dd";
    private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

    private static readonly ConcurrentDictionary<string, (DateTime? Created, DateTime? Modified)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static (DateTime? Created, DateTime? Modified) Get(string filePath)
    {
        // A null path becomes the empty key, which Read maps to (null, null). Under contention
        // GetOrAdd may run Read more than once, but only one result is stored.
        return Cache.GetOrAdd(filePath ?? string.Empty, Read);
    }

    public static void Clear()
    {
        Cache.Clear();
    }

    public static string Format(DateTime? value, bool withTime)
    {
        if (!value.HasValue) return string.Empty;
        return value.Value.ToString(withTime ? DateTimeFormat : DateFormat, CultureInfo.InvariantCulture);
    }

    private static (DateTime? Created, DateTime? Modified) Read(string filePath)
    {
        try
        {
            if (filePath.Length == 0) return (null, null);
            // These File and Directory getters return local times.
            if (File.Exists(filePath))
                return (File.GetCreationTime(filePath), File.GetLastWriteTime(filePath));
            if (Directory.Exists(filePath))
                return (Directory.GetCreationTime(filePath), Directory.GetLastWriteTime(filePath));
            return (null, null);
        }
        catch (Exception ex) when (ex is IOException
            || ex is UnauthorizedAccessException
            || ex is ArgumentException
            || ex is NotSupportedException)
        {
            string name;
            try
            {
                name = Path.GetFileName(filePath);
            }
            catch (ArgumentException)
            {
                name = "(invalid)";
            }
            AppLog.Debug("FileTimestampCache.Read", name + ": " + ex.GetType().Name);
            // The null pair is cached like any other result, so a path that failed stays blank
            // until Clear.
            return (null, null);
        }
    }
}
