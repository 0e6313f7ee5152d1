/*
 * Plain data holders: ScanTargetOptions says which folder and file kinds to collect, and
 * ScanTargetResult receives the collected paths grouped by document kind, plus the rows for the
 * checked-files list.
 */
using Sylavo.Core.Models;

namespace Sylavo.Core;

/// <summary>ScanTargetCollector に渡す、検索対象の集め方。</summary>
public sealed class ScanTargetOptions
{
    public string Folder { get; init; } = "";
    public bool Recursive { get; init; }
    public bool IncludeImages { get; init; }
    public IReadOnlyCollection<string> SearchKinds { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> DisabledTargets { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> CustomTextExtensions { get; init; } = Array.Empty<string>();
}

/// <summary>種別ごとの検索対象と、「確認したファイル」一覧の行。</summary>
public sealed class ScanTargetResult
{
    public List<string> ExcelFiles { get; init; } = new();
    public List<string> TextFiles { get; init; } = new();
    public List<string> DocFiles { get; init; } = new();
    public List<string> GSheetFiles { get; init; } = new();
    public List<string> GoogleDocFiles { get; init; } = new();
    public List<ScannedFile> ScannedFiles { get; init; } = new();
    /// <summary>
    /// Paths differing only in letter case count as one entry here.
    /// </summary>
    public HashSet<string> AllPaths { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
