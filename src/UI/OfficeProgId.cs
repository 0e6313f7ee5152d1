using System.Reflection;
using System.Runtime.InteropServices;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Finds the type behind an Office ProgID ("Excel.Application" and so on). Where the runtime has
/// no COM lookup (Mono throws), a loaded type carrying [ProgId] with that name is used instead.
/// </summary>
internal static class OfficeProgId
{
    public static Type? TypeFor(string progId)
    {
        try
        {
            // Where COM answers, its answer stands: null means the program is not installed.
            return Type.GetTypeFromProgID(progId);
        }
        catch (Exception ex)
        {
            AppLog.Debug($"OfficeProgId.TypeFor({progId})", ex);
        }

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (asm.IsDynamic) continue;
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(x => x != null).ToArray()!; }
            foreach (var t in types)
            {
                if (t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId)
                    return t;
            }
        }
        return null;
    }
}
