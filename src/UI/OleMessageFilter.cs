/*
 * Implements COM's IMessageFilter so that calls a busy Office server rejects are retried instead
 * of failing at once. Register creates an instance, installs it for the calling thread through
 * CoRegisterMessageFilter and keeps it in a static field, and Revoke installs null to remove it.
 * RetryRejectedCall hands the elapsed tick count to RetryDecision: from 0 up to 4999 ms it returns
 * 100, which means retry after 100 ms, and for later or negative values it returns -1 to cancel
 * the call. Registration problems are logged at debug level and reported as false.
 */
using System.Runtime.InteropServices;
using Sylavo.Core;

namespace Sylavo.UI;

/// <remarks>
/// COM サーバー（PowerPoint / Word / Excel）が他のリクエスト処理中で応答できないときの
/// メッセージフィルタ。
///
/// HandleInComingCall はいつでも処理を受け付ける値（0）を返し、
/// RetryRejectedCall は開始から 5000ms 未満なら 100ms 待って再試行、
/// それ以降は -1 を返して呼び出しを取り消す。
/// MessagePending は既定処理で COM を継続する値（2）を返す。
/// </remarks>
public sealed class OleMessageFilter : IOleMessageFilter
{
    internal const int RetryWindowMs = 5000;
    internal const int RetryIntervalMs = 100;
    internal const int CancelCall = -1;
    private const int ServerCallIsHandled = 0;
    private const int PendingMsgWaitDefProcess = 2;
    private const int SOk = 0;

    /// <summary>
    /// Set only after a successful Register; Revoke checks it to decide whether there is anything
    /// to unregister.
    /// </summary>
    private static OleMessageFilter? _registered;

    /// <summary>
    /// The ole32 lookup is limited to System32, and the previous filter returned through the out
    /// parameter is discarded by both callers.
    /// </summary>
    [DllImport("ole32.dll", EntryPoint = "CoRegisterMessageFilter")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CoRegisterMessageFilter(IOleMessageFilter? newFilter, out IOleMessageFilter? oldFilter);

    /// <summary>再試行の経過ミリ秒から RetryRejectedCall の戻り値を決める純関数。</summary>
    internal static int RetryDecision(int elapsedMs) =>
        (elapsedMs >= 0 && elapsedMs < RetryWindowMs) ? RetryIntervalMs : CancelCall;

    /// <summary>
    /// 自身を IMessageFilter として登録する。失敗（HRESULT が S_OK 以外・P/Invoke の例外）
    /// してもフィルタなしで通常動作する（fail safe）。成功したかどうかを返す。
    /// </summary>
    public static bool Register()
    {
        try
        {
            var filter = new OleMessageFilter();
            var hr = CoRegisterMessageFilter(filter, out _);
            if (hr != SOk)
            {
                // The HRESULT is logged as eight hex digits, and the method returns false without
                // storing the filter.
                AppLog.Debug("OleMessageFilter.Register", $"CoRegisterMessageFilter が 0x{hr:X8} を返しました（フィルタなしで続行）");
                return false;
            }
            _registered = filter;
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Debug("OleMessageFilter.Register", ex);
            return false;
        }
    }

    /// <summary>登録を解除する。未登録なら何もしない。</summary>
    public static bool Revoke()
    {
        if (_registered is null) return false;
        try
        {
            var hr = CoRegisterMessageFilter(null, out _);
            // Cleared before hr is checked, so a failed revoke still counts as unregistered and a
            // second Revoke returns false at once.
            _registered = null;
            if (hr != SOk)
            {
                AppLog.Debug("OleMessageFilter.Revoke", $"CoRegisterMessageFilter(null) が 0x{hr:X8} を返しました");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Debug("OleMessageFilter.Revoke", ex);
            return false;
        }
    }

    int IOleMessageFilter.HandleInComingCall(int dwCallType, nint hTaskCaller, int dwTickCount, nint lpInterfaceInfo)
    {
        // いつでも処理を受け付ける
        return ServerCallIsHandled;
    }

    int IOleMessageFilter.RetryRejectedCall(nint hTaskCallee, int dwTickCount, int dwRejectType)
    {
        // dwTickCount is the time elapsed since the call was first rejected: at 4900 the call is
        // retried after 100 ms, and at 5000 it is cancelled.
        return RetryDecision(dwTickCount);
    }

    int IOleMessageFilter.MessagePending(nint hTaskCallee, int dwTickCount, int dwPendingType)
    {
        // 既定処理で COM を継続する。
        return PendingMsgWaitDefProcess;
    }
}

/// <summary>COM の IMessageFilter（呼び出しの受け付け・拒否された呼び出しの再試行・待機中メッセージの扱い）。</summary>
[ComImport]
[Guid("00000016-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IOleMessageFilter
{
    /// <summary>
    /// PreserveSig hands the returned int to COM unchanged instead of turning it into an HRESULT or
    /// exception.
    /// </summary>
    [PreserveSig]
    int HandleInComingCall(int dwCallType, nint hTaskCaller, int dwTickCount, nint lpInterfaceInfo);

    [PreserveSig]
    int RetryRejectedCall(nint hTaskCallee, int dwTickCount, int dwRejectType);

    [PreserveSig]
    int MessagePending(nint hTaskCallee, int dwTickCount, int dwPendingType);
}
