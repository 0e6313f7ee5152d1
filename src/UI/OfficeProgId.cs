using System.Reflection;
using System.Runtime.InteropServices;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Finds the type behind an Office ProgID ("Excel.Application" and so on). Where COM has no
/// answer (not registered, or a runtime without COM such as Mono), a loaded type carrying
/// [ProgId] with that name is used instead.
/// </summary>
internal static class OfficeProgId
{
    public static Type? TypeFor(string progId)
    {
        try
        {
            var t = Type.GetTypeFromProgID(progId);
            if (t != null) return t;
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
