namespace Sylavo.UI;

/// <summary>
/// Muta selectia din Word (late-binding COM) la locul cerut: content control dupa
/// Title/Tag, altfel comentariul al carui text corespunde numelui.
/// </summary>
internal static partial class WordNavigator
{
    // Selecteaza content control-ul dupa Title/Tag (= nume canonic al locului).
    private static bool TrySelectContentControl(dynamic doc, string name)
    {
        // Pass 0 searches by title and pass 1 by tag, so a title match wins over a tag match.
        for (int prop = 0; prop < 2; prop++)
        {
            // Each lookup has its own try, so a COM error on the title search still lets the tag
            // search run.
            try
            {
                dynamic controls = prop == 0
                    ? doc.SelectContentControlsByTitle(name)
                    : doc.SelectContentControlsByTag(name);
                // 0 potriviri -> urmatoarea proprietate, apoi fallback comentariu.
                if ((int)controls.Count == 0) continue;

                // Word COM collections are 1-based, so index 1 is the first match; when several
                // controls share the name, only the first is selected.
                controls[1].Range.Select();
                return true;
            }
            catch (Exception ex) { Sylavo.Core.AppLog.Debug("WordNavigator.TrySelectContentControl", ex); }
        }
        return false;
    }

    private static bool TrySelectComment(dynamic doc, string needle, bool exact)
    {
        var target = needle.Trim();
        foreach (dynamic comment in (System.Collections.IEnumerable)doc.Comments)
        {
            string text;
            try
            {
                text = (string)comment.Range.Text;
            }
            catch (Exception ex)
            {
                Sylavo.Core.AppLog.Debug("WordNavigator.TrySelectComment", ex);
                // A comment whose text cannot be read is skipped, and the scan goes on to the next
                // one.
                continue;
            }
            // Exact mode compares both sides trimmed; contains mode matches the needle as given.
            bool match = exact
                ? string.Equals(text.Trim(), target, StringComparison.Ordinal)
                : text.Contains(needle, StringComparison.Ordinal);
            if (!match)
                continue;

            // Selecteaza textul comentat; altfel marcajul comentariului.
            try { comment.Scope.Select(); return true; } catch (Exception ex) { Sylavo.Core.AppLog.Debug("WordNavigator.TrySelectComment/Scope", ex); }
            // This runs only when selecting the commented text failed.
            try { comment.Reference.Select(); return true; } catch (Exception ex) { Sylavo.Core.AppLog.Debug("WordNavigator.TrySelectComment/Reference", ex); }
            return true;
        }
        return false;
    }
}
