using System.Runtime.CompilerServices;
using System.Text;

namespace Sylavo;

/// <summary>
/// Mono has no kernel32 GetCPInfoExW, which CodePagesEncodingProvider (registered by TextEncoding)
/// calls to answer code page 0, the system default; SharpZipLib asks for exactly that whenever NPOI
/// opens or writes an .xlsx. A provider registered first answers code page 0 with Mono's own default.
/// </summary>
internal static class MonoEncodingCompat
{
    [ModuleInitializer]
    internal static void Register()
    {
        if (Type.GetType("Mono.Runtime") == null) return;
        Encoding.RegisterProvider(new SystemDefaultProvider(Encoding.Default));
    }

    private sealed class SystemDefaultProvider(Encoding systemDefault) : EncodingProvider
    {
        public override Encoding? GetEncoding(int codepage) => codepage == 0 ? systemDefault : null;
        public override Encoding? GetEncoding(string name) => null;
    }
}
