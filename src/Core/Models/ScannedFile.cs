using System.IO;

namespace Sylavo.Core.Models;

/// <summary>
///     スキャンしたファイル1件分の結果。
///     どの経路で読み込んだかをフラグで持つ。
/// </summary>
/// <param name="FilePath">ファイルのパス</param>
/// <param name="InTable">表として読み込んだ</param>
/// <param name="InText">テキストとして読み込んだ</param>
/// <param name="InDoc">ドキュメントとして読み込んだ</param>
/// <param name="UnsupportedKey">
///     中身を解釈できなかったファイルの種別キー。
///     null なら通常ファイル。
/// </param>
public record ScannedFile(string FilePath, bool InTable, bool InText, bool InDoc, string UnsupportedKey = null)
{
    /// <summary>ファイル名部分のみ。</summary>
    public string FileName => Path.GetFileName(FilePath);

    /// <summary>
    ///     解釈不能な種別キーを持つかどうか。
    /// </summary>
    public bool IsUnsupported => UnsupportedKey != null;
}
