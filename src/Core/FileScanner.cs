using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.IO.Enumeration;
using EnumerationOptions = Microsoft.IO.EnumerationOptions;

namespace Sylavo.Core;

/// <summary>
/// フォルダ内の検索対象ファイルを拡張子ごとに列挙する。
/// シンボリックリンク・ジャンクションはたどらず、編集ソフトの一時ファイルは除外する。
/// </summary>
public static class FileScanner
{
    public const string LegacyFormatReason = "ScanSkipLegacyFormat";
    public const string UnsupportedFormatReason = "ScanSkipUnsupportedFormat";

    public static readonly string[] ExcelExtensions = { ".xlsx", ".xlsm", ".xls", ".ods", ".csv" };
    public static readonly string[] TextExtensions = { ".txt", ".csv", ".log", ".md" };
    public static readonly string[] DocExtensions = { ".docx", ".docm", ".pptx", ".pptm", ".ppsx", ".odt", ".odp", ".pdf" };
    public static readonly string[] GSheetExtensions = { ".gsheet" };
    public static readonly string[] GoogleDocExtensions = { ".gdoc", ".gslides" };
    public static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

    private static readonly HashSet<string> ExcelExtSet = new(ExcelExtensions, StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> DocExtSet = new(DocExtensions, StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> GSheetExtSet = new(GSheetExtensions, StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> GoogleDocExtSet = new(GoogleDocExtensions, StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> ImageExtSet = new(ImageExtensions, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 読み込めない形式と、スキップ理由のキー・種別の対応。
    /// </summary>
    public static readonly IReadOnlyDictionary<string, UnsupportedFormat> UnsupportedFormats =
        new Dictionary<string, UnsupportedFormat>(StringComparer.OrdinalIgnoreCase)
        {
            [".doc"] = new UnsupportedFormat(LegacyFormatReason, "doc"),
            [".ppt"] = new UnsupportedFormat(LegacyFormatReason, "doc"),
            [".pps"] = new UnsupportedFormat(LegacyFormatReason, "doc"),
            [".rtf"] = new UnsupportedFormat(UnsupportedFormatReason, "doc"),
            [".xlsb"] = new UnsupportedFormat(UnsupportedFormatReason, "table"),
        };

    private static readonly HashSet<string> UnsupportedExtSet = new(UnsupportedFormats.Keys, StringComparer.OrdinalIgnoreCase);

    public sealed record UnsupportedFormat(string ReasonKey, string Kind);

    public static bool IsImageFile(string path)
    {
        return ImageExtSet.Contains(Path.GetExtension(path));
    }

    private static IEnumerable<(string Path, FileAttributes Attributes)> EnumerateEntries(string path, bool recursive)
    {
        // A single file path is returned as is, even if its extension or name would otherwise be
        // filtered further down.
        if (File.Exists(path))
            return [(path, TryGetAttributes(path))];

        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.None,
            RecurseSubdirectories = recursive,
        };
        // Entries are projected to plain tuples because FileSystemEntry is a ref struct and cannot
        // leave the callbacks.
        return new FileSystemEnumerable<(string Path, FileAttributes Attributes)>(
            path,
            (ref FileSystemEntry entry) => (entry.ToFullPath(), entry.Attributes),
            options)
        {
            // Links are filtered both here and in recursion so that linked folders are neither
            // listed nor entered, which prevents loops and duplicate hits.
            ShouldIncludePredicate = (ref FileSystemEntry entry) =>
                !entry.IsDirectory && !IsSymbolicLinkOrJunction(ref entry),
            ShouldRecursePredicate = (ref FileSystemEntry entry) =>
                !IsSymbolicLinkOrJunction(ref entry),
        };
    }

    private static bool IsSymbolicLinkOrJunction(ref FileSystemEntry entry)
    {
        // Only reparse points can be links; ordinary entries skip the costly LinkTarget lookup.
        if ((entry.Attributes & FileAttributes.ReparsePoint) == 0) return false;
        // クラウドのプレースホルダーもリパースポイントだが、リンクではない。
        if (CloudPlaceholder.IsCloudOnly(entry.Attributes)) return false;
        string fullPath = entry.ToFullPath();
        try
        {
            Microsoft.IO.FileSystemInfo info = entry.IsDirectory
                ? new Microsoft.IO.DirectoryInfo(fullPath)
                : new Microsoft.IO.FileInfo(fullPath);
            // Reparse points with no link target are kept, unlike symbolic links and junctions.
            return info.LinkTarget != null;
        }
        catch (Exception ex)
        {
            AppLog.Debug("FileScanner.IsSymbolicLinkOrJunction: " + fullPath, ex);
            // When the link status cannot be read, the entry is treated as a link and skipped
            // rather than risk following it.
            return true;
        }
    }

    private static FileAttributes TryGetAttributes(string path)
    {
        try
        {
            return File.GetAttributes(path);
        }
        catch (Exception ex)
        {
            AppLog.Debug("FileScanner.TryGetAttributes: " + path, ex);
            return FileAttributes.None;
        }
    }

    private static IEnumerable<string> FindByExtension(
        string folder, bool recursive, HashSet<string> extensions, Action<string>? onCloudOnly)
    {
        foreach (var (path, attributes) in EnumerateEntries(folder, recursive))
        {
            // Path.GetExtension keeps the leading dot, which matches the dotted entries in the
            // extension sets.
            if (!extensions.Contains(Path.GetExtension(path))) continue;
            if (IsTempOwnerFile(Path.GetFileName(path))) continue;
            // Cloud-only files are still yielded; the callback only lets the caller note them.
            if (onCloudOnly != null && CloudPlaceholder.IsCloudOnly(attributes))
                onCloudOnly(path);
            yield return path;
        }
    }

    public static IEnumerable<string> FindExcelFiles(string folder, bool recursive = true, Action<string>? onCloudOnly = null)
    {
        return FindByExtension(folder, recursive, ExcelExtSet, onCloudOnly);
    }

    public static IEnumerable<string> FindTextFiles(
        string folder, bool recursive = true, IEnumerable<string>? extraExtensions = null, Action<string>? onCloudOnly = null)
    {
        // A fresh set is built on every call so that extra extensions never leak into the shared
        // TextExtensions.
        var extensions = new HashSet<string>(TextExtensions, StringComparer.OrdinalIgnoreCase);
        if (extraExtensions != null)
        {
            foreach (string ext in extraExtensions)
            {
                // The sets ignore case, so normalization here only adds the dot and drops blanks;
                // for example "LOG " becomes ".log", while "" and "." are skipped.
                string normalized = NormalizeExtension(ext);
                if (normalized.Length > 0) extensions.Add(normalized);
            }
        }
        return FindByExtension(folder, recursive, extensions, onCloudOnly);
    }

    public static IEnumerable<string> FindDocFiles(string folder, bool recursive = true, Action<string>? onCloudOnly = null)
    {
        return FindByExtension(folder, recursive, DocExtSet, onCloudOnly);
    }

    public static IEnumerable<string> FindImageFiles(string folder, bool recursive = true, Action<string>? onCloudOnly = null)
    {
        return FindByExtension(folder, recursive, ImageExtSet, onCloudOnly);
    }

    public static IEnumerable<string> FindGSheetFiles(string folder, bool recursive = true, Action<string>? onCloudOnly = null)
    {
        return FindByExtension(folder, recursive, GSheetExtSet, onCloudOnly);
    }

    public static IEnumerable<string> FindGoogleDocFiles(string folder, bool recursive = true, Action<string>? onCloudOnly = null)
    {
        return FindByExtension(folder, recursive, GoogleDocExtSet, onCloudOnly);
    }

    public static IEnumerable<string> FindUnsupportedFiles(string folder, bool recursive = true)
    {
        return FindByExtension(folder, recursive, UnsupportedExtSet, null);
    }

    /// <summary>
    /// フォルダ配下のファイルとフォルダを (フルパス, フォルダか) の組で列挙する。
    /// 存在しないフォルダは空、ファイルを渡せばそのファイルだけを返す。
    /// </summary>
    public static IEnumerable<(string Path, bool IsDirectory)> EnumerateNames(string folder, bool recursive)
    {
        if (File.Exists(folder))
            return [(folder, false)];
        if (!Directory.Exists(folder))
            return Array.Empty<(string, bool)>();

        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.None,
            RecurseSubdirectories = recursive,
        };
        return new FileSystemEnumerable<(string Path, bool IsDirectory)>(
            folder,
            (ref FileSystemEntry entry) => (entry.ToFullPath(), entry.IsDirectory),
            options)
        {
            ShouldIncludePredicate = (ref FileSystemEntry entry) =>
            {
                // Link directories are excluded before the directory check so they are not
                // reported as folders.
                if (IsSymbolicLinkOrJunction(ref entry)) return false;
                if (entry.IsDirectory) return true;
                return !IsTempOwnerFile(entry.FileName.ToString());
            },
            ShouldRecursePredicate = (ref FileSystemEntry entry) =>
                !IsSymbolicLinkOrJunction(ref entry),
        };
    }

    /// <summary>
    /// 拡張子を「.」付きの小文字に揃える。空や「.」だけなら空文字列。
    /// </summary>
    internal static string NormalizeExtension(string ext)
    {
        string value = (ext ?? string.Empty).Trim();
        if (value.Length == 0) return string.Empty;
        if (!value.StartsWith('.')) value = "." + value;
        // This catches input that was only "." once trimmed.
        if (value.Length <= 1) return string.Empty;
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// 編集ソフトが作る一時ファイル（Microsoft Office の ~$、LibreOffice の .~lock.）なら true。
    /// </summary>
    internal static bool IsTempOwnerFile(string fileName)
    {
        // Ordinal comparison keeps the prefix match independent of culture.
        return fileName.StartsWith("~$", StringComparison.Ordinal)
            || fileName.StartsWith(".~lock.", StringComparison.Ordinal);
    }
}
