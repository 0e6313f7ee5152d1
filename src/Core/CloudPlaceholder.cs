/*
 * Treats a file as cloud-only when any one of its two recall attribute bits or its Offline bit is
 * set, so Offline alone is enough.
 */
using System.IO;

namespace Sylavo.Core;

/// <summary>
/// クラウド常駐プレースホルダー（OneDrive の「オンデマンドファイル」）として扱う判定。
/// </summary>
public static class CloudPlaceholder
{
    public const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    public const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
    private const FileAttributes RecallMask = RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline;

    /// <summary>recall 属性か Offline 属性のいずれかが立っていればクラウド常駐と判定する</summary>
    public static bool IsCloudOnly(FileAttributes attributes)
        => (attributes & RecallMask) != 0;
}
