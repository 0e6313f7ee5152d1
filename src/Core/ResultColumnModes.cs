using System.IO;

namespace Sylavo.Core;

/// <summary>
/// Display modes of the folder and date columns: the normalizing of stored values and the cell
/// text each mode gives.
/// </summary>
public static class ResultColumnModes
{
    /// <summary>Anything but the full-path value (old, edited or missing) falls back to folder name.</summary>
    public static string NormalizeFolder(string? mode)
        => mode == ColumnModes.FolderFullPath ? ColumnModes.FolderFullPath : ColumnModes.FolderName;

    /// <summary>Anything but the date-and-time value falls back to date only.</summary>
    public static string NormalizeDate(string? mode)
        => mode == ColumnModes.DateTime ? ColumnModes.DateTime : ColumnModes.DateOnly;

    /// <summary>
    /// The containing folder of <paramref name="filePath"/>: its full path, or only its own name.
    /// A root folder has no name of its own and shows as its path.
    /// </summary>
    public static string FolderText(string filePath, bool fullPath)
    {
        string dir = Path.GetDirectoryName(filePath) ?? string.Empty;
        if (fullPath || dir.Length == 0) return dir;
        string name = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return name.Length > 0 ? name : dir;
    }

    /// <summary>The modes in force, captured once so an export or table uses one set throughout.</summary>
    public readonly record struct Options(bool FolderFullPath, bool CreatedWithTime, bool ModifiedWithTime)
    {
        public string Folder(string filePath) => FolderText(filePath, FolderFullPath);

        public string Created(string filePath)
            => FileTimestampCache.Format(FileTimestampCache.Get(filePath).Created, CreatedWithTime);

        public string Modified(string filePath)
            => FileTimestampCache.Format(FileTimestampCache.Get(filePath).Modified, ModifiedWithTime);
    }
}
