namespace Sylavo.Core;

/// <summary>Stored values of the folder and date column display modes (AppSettings).</summary>
public static class ColumnModes
{
    public const string FolderName = "Name";
    public const string FolderFullPath = "Full";
    public const string DateOnly = "Date";
    public const string DateTime = "DateTime";
}
