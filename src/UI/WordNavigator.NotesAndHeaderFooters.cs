/*
 * Moves Word's selection to a search hit that lies in footnotes/endnotes or in headers/footers,
 * using late-bound COM objects. Each helper finds a range whose text contains the needle and hands
 * it to SelectInRange. Errors are logged at debug level and turn into a false result.
 */
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// Word'de bul-listesinde tıklanan sonuca odaklanır.
/// </summary>
internal static partial class WordNavigator
{
    // Dipnot / son not: partIndex'teki notu dene, metinle sınırla, Selection'ı oraya al.
    private static bool TrySelectNote(dynamic doc, dynamic notes, int partIndex, MatchSpot spot, string needle)
    {
        try
        {
            int ncount = (int)notes.Count;
            if (partIndex >= 0 && partIndex < ncount)
            {
                // Word collections are 1-based, so a 0-based partIndex of 2 reads notes[3].
                dynamic item = notes[partIndex + 1];
                string itemText = "";
                try { itemText = item.Range.Text; } catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectNote/RangeText", ex); }
                // An empty needle accepts the note at partIndex without checking its text.
                if (needle.Length == 0 || itemText.Contains(needle, StringComparison.Ordinal))
                {
                    return SelectInRange(item.Range, spot, needle);
                }
            }
            // Tam partIndex eşleşmedi — metne göz at, ilk uygun eşleşmeyi seç
            foreach (dynamic item in notes)
            {
                string itemText;
                try { itemText = item.Range.Text; }
                catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectNote", ex); continue; }
                // In the fallback scan, an empty needle lets the first note with readable text
                // win.
                if (needle.Length > 0 && !itemText.Contains(needle, StringComparison.Ordinal)) continue;
                return SelectInRange(item.Range, spot, needle);
            }
        }
        catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectNote", ex); }
        // Returned when no note matched, or when reading Count or enumerating the notes threw.
        return false;
    }

    // Üstbilgi / altbilgi: her bölümün ilgili koleksiyonunda metni içeren ilk parçayı seç.
    private static bool TrySelectInHeadersFooters(dynamic doc, DocPartKind part, MatchSpot spot, string needle)
    {
        try
        {
            foreach (dynamic section in doc.Sections)
            {
                dynamic collection = part == DocPartKind.Header ? section.Headers : section.Footers;
                // Every kind in HeaderFooterKinds is tried in order for each section; a kind the
                // collection rejects is skipped.
                foreach (int kind in HeaderFooterKinds)
                {
                    dynamic headerFooter;
                    try { headerFooter = collection[kind]; }
                    catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInHeadersFooters", ex); continue; }
                    string text;
                    try { text = headerFooter.Range.Text; }
                    catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInHeadersFooters", ex); continue; }
                    // The first part containing the needle is selected, or with an empty needle
                    // the first readable part, so later sections are never examined.
                    if (needle.Length > 0 && !text.Contains(needle, StringComparison.Ordinal)) continue;
                    return SelectInRange(headerFooter.Range, spot, needle);
                }
            }
        }
        catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectInHeadersFooters", ex); }
        return false;
    }
}
