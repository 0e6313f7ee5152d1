/*
 * Walks a PowerPoint shape collection depth-first and selects the first hyperlink whose address
 * matches the URL by UrlEquals. Groups are searched recursively. Text is scanned run by run so
 * only the linked characters get selected, and the shape's own hyperlink is checked too. COM
 * failures are logged and skipped.
 */
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Поиск PowerPoint-объектов по гиперссылке и их выделение.
/// </summary>
internal static partial class PowerPointNavigator
{
    // ─── Поиск фигуры по адресу гиперссылки ───────────────────────────────
    private static bool TrySelectLinkIn(dynamic shapes, string url)
    {
        // The first match returns true, so earlier shapes win; a shape that throws is logged by
        // the outer catch and skipped.
        foreach (var s in shapes)
        {
            try
            {
                // Группа — рекурсируем внутрь.
                bool isGroup = false;
                try { isGroup = (int)s.Type == 6; } catch (Exception ex) { AppLog.Debug("PowerPointNavigator/Type", ex); }
                if (isGroup)
                {
                    // A group never reaches its own hyperlink check; if nothing inside matches,
                    // the loop moves on.
                    if (TrySelectLinkIn(s.GroupItems, url)) return true;
                    continue;
                }

                bool hasText = false;
                // Both flags are compared with -1, the Office true value; a failed read leaves
                // hasText false.
                try { hasText = (int)s.HasTextFrame == -1 && (int)s.TextFrame.HasText == -1; } catch (Exception ex) { AppLog.Debug("PowerPointNavigator/HasTextFrame", ex); }
                if (hasText)
                {
                    // Длины смежных отрезков с той же ссылкой суммируем: ссылка может быть разбита на несколько отрезков.
                    var tr = s.TextFrame.TextRange;
                    int runCount = (int)tr.Runs().Count;
                    int matchStart = -1, matchLen = 0;
                    // Runs are 1-based. E.g. matching runs at start 5 length 3 and start 8 length
                    // 4 merge into start 5, length 7; any gap or non-matching run after a match
                    // ends the scan.
                    for (int ri = 1; ri <= runCount; ri++)
                    {
                        var run = tr.Runs(ri, 1);
                        string ru = string.Empty;
                        try { ru = (string)run.ActionSettings[1].Hyperlink.Address ?? string.Empty; } catch (Exception rex) { AppLog.Debug("PowerPointNavigator/Address", rex); }
                        if (UrlEquals(ru, url))
                        {
                            int rs = (int)run.Start, rl = (int)run.Length;
                            if (matchStart < 0) { matchStart = rs; matchLen = rl; }
                            else if (rs == matchStart + matchLen) matchLen += rl;
                            else break;
                        }
                        else if (matchStart >= 0) break;
                    }
                    if (matchStart >= 0)
                    {
                        try { tr.Characters(matchStart, matchLen).Select(); return true; }
                        catch (Exception ex) { AppLog.Debug("PowerPointNavigator.TrySelectLinkIn/Characters", ex); }
                        // Reached only when selecting the characters fails; the match still
                        // counts.
                        try { s.Select(); } catch (Exception ex) { AppLog.Debug("PowerPointNavigator/Select", ex); }   // фолбэк — выделить объект
                        return true;
                    }
                }

                {
                    // Text shapes without a matching run also get here, so a link on the whole
                    // shape is found.
                    string sUrl = string.Empty;
                    try { sUrl = (string)s.ActionSettings[1].Hyperlink.Address ?? string.Empty; } catch (Exception ex) { AppLog.Debug("PowerPointNavigator/Address", ex); }
                    if (UrlEquals(sUrl, url)) { s.Select(); return true; }
                }
            }
            catch (Exception ex) { AppLog.Debug("PowerPointNavigator.TrySelectLinkIn", ex); }
        }
        return false;
    }
}
