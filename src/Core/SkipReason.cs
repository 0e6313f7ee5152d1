/*
 * Maps exceptions thrown while reading a file to skip-reason keys, which double as localization
 * keys, and separates a lock held by another process from other I/O failures. IsFileLock and
 * Classify both require a non-null exception. The file path is used only for follow-up checks:
 * reopening the file with shared read access, or testing whether a format error comes from an
 * encrypted Office file.
 */
using System;
using System.IO;
using System.Xml;
using NPOI;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;

namespace Sylavo.Core;

/// <summary>
/// 走査をスキップしたファイルの理由。値はローカライズ文言のキーで、検索結果には人間向けの文で出る。
/// プログラム側ではキーで照合するので、これは分類キーでもある。
/// </summary>
public static partial class SkipReason
{
    /// <summary>内容が壊れている（形式として読めない）。</summary>
    public const string Corrupt = "ScanSkipCorrupt";
    /// <summary>パスワード付き（暗号化）。</summary>
    public const string Encrypted = "ScanSkipEncrypted";
    /// <summary>アクセス権がない。</summary>
    public const string Denied = "ScanSkipDenied";
    /// <summary>読もうとしたが読めない。</summary>
    public const string Unreadable = "ScanSkipUnreadable";
    /// <summary>クラウド上のファイル（「オンラインのみ」プレースホルダー）で、
    /// ローカルにまだ内容がない。</summary>
    public const string CloudOnly = "ScanSkipCloudOnly";
    /// <summary>正規表現パターンの照合がタイムアウトした。</summary>
    public const string RegexTimeout = "ScanSkipRegexTimeout";
    /// <summary>走査の上限を超えた大きなファイルだった。</summary>
    public const string TooLarge = "ScanSkipTooLarge";

    /// <summary>
    /// レガシー Office（.doc/.xls/.ppt）の OLE2 複合文書(CFB)の先頭シグネチャ。
    /// パスワード暗号化された OOXML もこの形式のコンテナに入る。
    /// </summary>
    private static readonly byte[] CfbSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
    private const long EncryptedProbeMaxBytes = 64 * 1024 * 1024;
    private const string EncryptedPackageEntry = "EncryptedPackage";

    /// <summary>
    /// <paramref name="ex"/> が別プロセスの排他ロックによる読み込み失敗かを判定する。
    /// <see cref="IOException"/> のうちファイル形式の不一致によるものを除き、
    /// 共有読み取りで開けない場合にロックとみなす。
    /// </summary>
    public static bool IsFileLock(string? filePath, Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        // Non-I/O exceptions, such as UnauthorizedAccessException, are never treated as locks.
        if (ex is not IOException)
            return false;
        // 形式の不一致による例外はロックではない。
        if (ex is NPOI.POIFS.FileSystem.NotOLE2FileException or EmptyFileException
            or NPOI.Util.BufferUnderrunException)
            return false;
        // The file is reopened to check for a lock. If the path is null, the probe's exception is
        // caught and the error counts as a lock.
        return !CanOpenShared(filePath);
    }

    /// <summary>共有読み取り（他プロセスの書き込みを許可）で開けるか。</summary>
    private static bool CanOpenShared(string? filePath)
    {
        try
        {
            // ReadWrite sharing lets the open succeed even while another process has the file open
            // for writing, so a failure here points to an exclusive lock rather than an ordinary
            // writer.
            using (new FileStream(filePath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return true;
            }
        }
        catch (Exception e)
        {
            // Any exception, including a missing file or denied access, counts as not openable.
            AppLog.Debug("SkipReason.CanOpenShared: " + filePath, e);
            return false;
        }
    }

    /// <summary>
    /// 読み込みで投げられた <paramref name="ex"/> をスキップ理由のキーに分類する。
    /// 形式不正の例外は、中身がパスワード暗号化された Office ファイルに見えれば暗号化扱いにする。
    /// </summary>
    public static string Classify(string? filePath, Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        // The checks run from specific types down to the plain IOException fallback, so the
        // earlier branches decide first for any exception type that also derives from IOException.
        if (ex is UnauthorizedAccessException)
            return Denied;
        if (ex is EncryptedDocumentException or PdfDocumentEncryptedException)
            return Encrypted;
        // InvalidDataException triggers a content check on the file: if the file looks like an
        // encrypted Office package it is reported as Encrypted, otherwise as Corrupt.
        if (ex is InvalidDataException)
            return LooksLikeEncryptedOfficeFile(filePath) ? Encrypted : Corrupt;
        if (ex is XmlException or NPOI.POIFS.FileSystem.NotOLE2FileException or EmptyFileException or NPOI.OpenXml4Net.Exceptions.InvalidFormatException
            or NPOI.Util.BufferUnderrunException or UnsupportedFileFormatException or PdfDocumentFormatException)
            return Corrupt;
        if (ex is IOException)
            return Corrupt;
        // Every exception type not matched above ends up as Unreadable.
        return Unreadable;
    }
}
