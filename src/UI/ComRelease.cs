using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Runs one Office jump with the OLE message filter in place and, once it is over, lets the
/// runtime release the COM objects the jump touched through late binding.
/// </summary>
internal static class ComRelease
{
    public static T Run<T>(Func<T> jump)
    {
        // Without a filter (not STA, or no OLE) the jump still runs; busy calls then fail fast.
        bool filtered = OleMessageFilter.Register();
        try
        {
            return jump();
        }
        finally
        {
            if (filtered) OleMessageFilter.Revoke();
            // dynamic locals hold RCWs that only a collection releases; twice, because the first
            // pass only queues their finalizers.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
