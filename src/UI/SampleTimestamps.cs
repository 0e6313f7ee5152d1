using System.IO;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>Keeps the bundled sample files' dates sensible for the sample search's date columns.</summary>
internal static class SampleTimestamps
{
    /// <summary>
    /// Copying or installing the samples gives them a creation time later than their last change.
    /// Each such file gets its creation time moved back to its last-write time, so no sample row
    /// shows a file changed before it was made. A missing folder is left alone.
    /// </summary>
    public static void Align(string folder)
    {
        if (!Directory.Exists(folder)) return;
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                var written = File.GetLastWriteTime(path);
                if (File.GetCreationTime(path) > written)
                    File.SetCreationTime(path, written);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // A read-only install folder keeps the dates it has.
            AppLog.Debug("SampleTimestamps.Align", ex);
        }
    }
}
