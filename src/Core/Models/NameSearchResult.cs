using System.IO;

namespace Sylavo.Core.Models;

/// <summary>
///     ファイル名・ディレクトリ名の検索結果。
///     パスの末尾要素がヒット対象なので、
///     <see cref="Name" /> はパスから取り出した名前そのものを示す。
/// </summary>
public sealed record NameSearchResult(
    string FilePath,
    bool IsDirectory,
    int Column,
    int MatchLength)
    : SearchHitBase(FilePath)
{
    /// <summary>末尾要素がディレクトリかどうか。</summary>
    public bool IsDirectory { get; init; } = IsDirectory;

    /// <summary>UI上の 0 始まりの列位置。</summary>
    public int Column { get; init; } = Column;

    /// <summary>UI上のハイライト対象文字数。</summary>
    public int MatchLength { get; init; } = MatchLength;

    /// <summary>パスから取り出した要素名。ファイルなら FileName と同一。</summary>
    public string Name => NameOf(FilePath);

    /// <summary>
    ///     ディレクトリは拡張子を持たないので空、
    ///     ファイルは従来どおり拡張子を返す。
    /// </summary>
    public override string Extension => IsDirectory ? string.Empty : base.Extension;

    /// <summary>末尾の区切り文字を無視して要素名を取り出す。</summary>
    public static string NameOf(string path) =>
        Path.GetFileName(Path.TrimEndingDirectorySeparator(path ?? string.Empty));
}
