using System.IO;

namespace Sylavo.Core.Models;

/// <summary>
///     各検索結果（文字検索、ファイル名検索）の基底。
/// </summary>
public abstract record SearchHitBase(string FilePath)
{
    /// <summary>ファイル名部分のみ。</summary>
    public string FileName => Path.GetFileName(FilePath);

    /// <summary>拡張子（先頭のドットを除いた小文字）。</summary>
    public virtual string Extension => Path.GetExtension(FilePath).TrimStart('.').ToLowerInvariant();
}
