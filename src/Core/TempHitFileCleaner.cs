namespace Sylavo.Core;

/// <summary>
/// Purges abandoned results workbooks in <see cref="System.IO.Path.GetTempPath()"/> that
/// can linger after a crash. Only matching <c>.xlsx</c> names older than 24 hours are touched.
/// </summary>
internal static class TempHitFileCleaner
{
    private const string FilePattern = "sylavo_hits_*.xlsx";

    /// <summary>Runs at app start before the UI uses the system temp directory.</summary>
    internal static void CleanOldFiles()
    {
        // The cutoff is in UTC, like the last-write time it is compared with.
        var cutoffUtc = DateTime.UtcNow.AddHours(-Limits.TempHitFileRetentionHours);
        CleanOlderThan(Path.GetTempPath(), cutoffUtc);
    }

    /// <summary>Seam for tests / alternate scratch roots: deletes matching files with mtime older than *cutoffUtc*.</summary>
    internal static int CleanOlderThan(string dir, DateTime cutoffUtc)
    {
        var deleted = 0;
        string[] names;
        try
        {
            // Only the temp root is searched; subfolders are not.
            names = Directory.GetFiles(dir, FilePattern, SearchOption.TopDirectoryOnly);
        }
        catch (Exception ex)
        {
            AppLog.Warn(nameof(TempHitFileCleaner) + "." + nameof(CleanOlderThan), ex);
            // An unreadable directory returns 0 rather than throwing, so start-up goes on.
            return deleted;
        }

        foreach (var path in names)
        {
            try
            {
                // The extension is checked again here, apart from how the search pattern matched.
                if (!path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                    continue;
                var attrs = File.GetAttributes(path);
                // Reparse points (links) are never deleted.
                if (attrs.HasFlag(FileAttributes.ReparsePoint))
                    continue;
                // Workbooks written at or after the cutoff are kept because they may still be in
                // use.
                if (File.GetLastWriteTimeUtc(path) >= cutoffUtc)
                    continue;
                File.Delete(path);
                deleted++;
            }
            catch (Exception ex)
            {
                // Locked by Explorer / Excel preview / sync — next launch can retry.
                AppLog.Warn(nameof(TempHitFileCleaner) + "." + nameof(CleanOlderThan), ex);
            }
        }

        return deleted;
    }
}
