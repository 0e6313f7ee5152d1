using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// Whether the Office application is set up so that a jump target can be seen; when not, the
/// caller returns the matching <see cref="AppSettingRequest"/> so the user is told which setting to change.
/// </summary>
internal static class AppSettingCheck
{
    private const int XlCommentAndIndicator = 1;
    private const int WdRevisionsMarkupAll = 2;
    private const int PpViewSlide = 1;
    private const int PpViewNotesPage = 3;
    private const int PpViewNormal = 9;

    /// <summary>A comment is seen when it is shown itself or Excel shows every comment.</summary>
    public static bool ExcelCommentOk(bool commentVisible, int displayCommentIndicator) =>
        commentVisible || displayCommentIndicator == XlCommentAndIndicator;

    /// <summary>Hidden text is seen when Word shows all marks or hidden text.</summary>
    public static bool WordHiddenTextOk(bool showAll, bool showHiddenText) => showAll || showHiddenText;

    /// <summary>
    /// Deleted and moved-from text shows only under All Markup with revisions shown; -1 / null
    /// mean the view could not be read, which is not reported as wrong.
    /// </summary>
    public static bool WordRevisionsOk(WordRevisionKind kind, int markup, bool? shown)
    {
        if (!WordRevisionJump.NeedsAllMarkup(kind)) return true;
        if (shown == false) return false;
        return markup < 0 || markup == WdRevisionsMarkupAll;
    }

    /// <summary>Slide shapes can be selected in the normal and slide views.</summary>
    public static bool PptNormalOk(int viewType) => viewType is PpViewNormal or PpViewSlide;

    /// <summary>Notes text can be selected in the normal view (notes pane) and the notes page view.</summary>
    public static bool PptNotesOk(int viewType) => viewType is PpViewNormal or PpViewNotesPage;
}
