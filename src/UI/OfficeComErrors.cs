using System.Globalization;
using System.Runtime.InteropServices;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Office（PowerPoint / Excel / Word）の COM オートメーション失敗を原因別に判定し、
/// 一時失敗なら再試行するヘルパ。
///
/// 送信呼び出し拒否など Office 側が一時的に応答しないだけの失敗は短い間隔で再試行する。
///
/// 再試行は attempts 回（既定 3 回）・間隔は delayMs（既定 200ms）。
/// 上限を持つので従来運用を止めない。
/// </summary>
internal static class OfficeComErrors
{
    private const uint RpcECallRejected = 0x80010001u;        // RPC_E_CALL_REJECTED
    private const uint RpcEServerCallRejected = 0x80010002u;  // RPC_E_SERVERCALL_REJECTED
    private const uint RpcEServerCallRetryLater = 0x8001010Au; // RPC_E_SERVERCALL_RETRYLATER
    private const uint VbaEIgnore = 0x800AC472u;              // VBA_E_IGNORE（PowerPoint 側の一時拒否）
    private const uint RpcSServerUnavailable = 0x800706BAu;   // RPC_S_SERVER_UNAVAILABLE
    private const uint RpcEDisconnected = 0x80010108u;        // RPC_E_DISCONNECTED
    private const uint CoEObjNotConnected = 0x800401FDu;      // CO_E_OBJNOTCONNECTED

    /// <summary>再試行回数の既定値（初回＋再試行）。</summary>
    public const int DefaultAttempts = 3;

    /// <summary>再試行の待機ミリ秒。</summary>
    public const int DefaultDelayMs = 200;

    /// <summary>
    /// 例外が「一時的に応答しない＝時間を置けば成功しうる」種類かを返す。
    /// 0x80010001/0x80010002/0x8001010A/0x800AC472（VBA_E_IGNORE）が対象。
    /// </summary>
    public static bool IsTransient(Exception ex) =>
        ex is COMException c && (uint)c.HResult is RpcECallRejected or RpcEServerCallRejected
            or RpcEServerCallRetryLater or VbaEIgnore;

    /// <summary>Office インスタンスが RCW から切り離され恒久的に利用できない（呼ぶと延々同じ例外）。</summary>
    public static bool IsDead(Exception ex) =>
        ex is InvalidComObjectException or InvalidCastException
        || (ex is COMException c && (uint)c.HResult is RpcEDisconnected or CoEObjNotConnected or RpcSServerUnavailable);

    /// <summary>
    /// <paramref name="call"/> を実行し、COM 一時失敗（<see cref="IsTransient"/>）なら
    /// <paramref name="delayMs"/> ずつ待って最大 <paramref name="attempts"/> 回試行する。
    /// 成功時は戻り値をそのまま返す。一時失敗が続いて回数を使い切った場合と、
    /// 非一時的な失敗は再試行せず呼び出し元へ伝播させる。
    /// </summary>
    public static T Retry<T>(Func<T> call, string where, int attempts = DefaultAttempts, int delayMs = DefaultDelayMs)
    {
        ArgumentNullException.ThrowIfNull(call);
        // Zero or a negative count still makes one call and never retries.
        if (attempts < 1) attempts = 1;
        for (var i = 1; ; i++)
        {
            try
            {
                return call();
            }
            catch (Exception ex) when (IsTransient(ex) && i < attempts)
            {
                AppLog.Debug($"{where}/Retry{i.ToString(CultureInfo.InvariantCulture)}", ex);
                // With the defaults there are at most 3 calls and 2 sleeps, about 400 ms of
                // waiting; the sleep blocks the calling thread.
                if (delayMs > 0) Thread.Sleep(delayMs);
            }
        }
    }
}
