/*
 * Keeps one shared Word automation instance in _word and opens or reuses a document in it. A dead
 * instance is probed and dropped so a fresh one gets created. Failures map to a jump outcome,
 * clearing _word unless transient.
 */
using System.Runtime.InteropServices;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class WordNavigator
{
    /// オープンしてなければオープン。返り値は (Application, Document) の動的オブジェクト。
    private static (dynamic app, dynamic doc)? EnsureOpen(Type wordType, string filePath)
    {
        // Made absolute so it can match each open document's FullName.
        if (!Path.IsPathFullyQualified(filePath))
            filePath = Path.GetFullPath(filePath);

        // 既存の Word への参照があれば、COM オブジェクト自体が生きているか軽く叩いて確認する
        if (_word != null)
        {
            dynamic current = _word;
            try { _ = OfficeComErrors.Retry(() => current.Version, "WordNavigator.EnsureOpen/Version"); }
            catch (Exception ex) when (OfficeComErrors.IsDead(ex))
            {
                AppLog.Debug("WordNavigator.EnsureOpen/Dead", ex);
                _word = null;
            }
        }

        // Created only when no live instance survived the probe above.
        _word ??= Activator.CreateInstance(wordType)!;
        dynamic app = _word;
        app.Visible = true;

        OfficeAutomationSecurity.ApplyByUI(app, "WordNavigator.EnsureOpen");

        dynamic? existing = null;
        foreach (dynamic d in app.Documents)
        {
            // A case-insensitive match activates an already open file instead of opening it twice.
            if (string.Equals((string)d.FullName, filePath, StringComparison.OrdinalIgnoreCase))
            { existing = d; break; }
        }

        dynamic doc = existing ?? app.Documents.Open(filePath);
        doc.Activate();
        return (app, doc);
    }

    private static JumpOutcome FailureOutcome(Exception ex, string where)
    {
        AppLog.Debug(where, ex);
        // Transient errors keep _word, since the instance may still work.
        if (OfficeComErrors.IsTransient(ex)) return JumpOutcome.Busy;

        // 死んだ COM プロキシは破棄。次の呼出で作り直す
        _word = null;
        return JumpOutcome.NotOpened;
    }
}
