using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// The Word instance, the plain text jump and the small pieces the other Word jumps share.
/// </summary>
internal static partial class WordNavigator
{
    private const int MsoLinkedPicture = 11;
    private const int MsoPicture = 13;
    private const int WdFindStop = 0;
    private const int WdWindowStateMinimize = 2;
    private const int WdWindowStateNormal = 0;

    /// <summary>wdHeaderFooterPrimary, wdHeaderFooterFirstPage, wdHeaderFooterEvenPages.</summary>
    private static readonly int[] HeaderFooterKinds = [1, 2, 3];

    /// <summary>The Word instance this program drives; dropped when it dies.</summary>
    private static object? _word;

    private static readonly Lazy<bool> _installed = new(() => OfficeProgId.TypeFor("Word.Application") != null);

    /// <summary>Whether Word can be automated here (checked once).</summary>
    public static bool IsWordInstalled => _installed.Value;

    /// <summary>Opens the document and selects the match in the body text.</summary>
    public static JumpOutcome OpenAtText(string filePath, MatchSpot spot)
        => ComRelease.Run(() => TryOpenAtText(filePath, spot));

    /// <summary>
    /// Selects the hit through <see cref="SelectInText"/>, which also says whether a Word view
    /// setting hides it; the user's Find options are put back afterwards.
    /// </summary>
    private static JumpOutcome TryOpenAtText(string filePath, MatchSpot spot)
    {
        var wordType = OfficeProgId.TypeFor("Word.Application");
        if (wordType is null) return JumpOutcome.NotOpened;

        try
        {
            var opened = EnsureOpen(wordType, filePath);
            if (opened is null) return JumpOutcome.NotOpened;
            var (app, doc) = opened.Value;

            AppSettingRequest request;
            var findOptions = FindOptions.Capture(app);
            try
            {
                request = SelectInText(app, doc, spot);
            }
            finally
            {
                findOptions.Restore();
            }

            BringToFront(app);
            return new JumpOutcome(true, request);
        }
        catch (Exception ex)
        {
            return FailureOutcome(ex, "WordNavigator.TryOpenAtText");
        }
    }

    /// <summary>Shows Word, restores it from minimized and brings it to the front.</summary>
    private static void BringToFront(dynamic app)
    {
        try
        {
            app.Visible = true;
            if ((int)app.WindowState == WdWindowStateMinimize)
                app.WindowState = WdWindowStateNormal;
            app.Activate();
        }
        catch (Exception ex)
        {
            AppLog.Debug("WordNavigator.BringToFront", ex);
        }
    }

    /// <summary>Cuts a Find text to the length Word's Find accepts, never inside a surrogate pair.</summary>
    private static string Truncate(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        if (text.Length <= WordFindText.MaxLength) return text;
        int n = WordFindText.MaxLength;
        if (char.IsHighSurrogate(text[n - 1])) n--;
        return text.Substring(0, n);
    }

    /// <summary>A plain, literal, case-exact Find over the range only (no wildcards, no formatting).</summary>
    private static void ConfigureLiteralFind(dynamic find, int wrap)
    {
        find.ClearFormatting();
        find.Forward = true;
        find.Wrap = wrap;
        find.Format = false;
        find.MatchCase = true;
        find.MatchWholeWord = false;
        find.MatchWildcards = false;
        find.MatchSoundsLike = false;
        find.MatchAllWordForms = false;
    }

    /// <summary>
    /// The Find options are shared with the user's Find dialog, so a jump keeps them and puts them
    /// back; when they cannot be read, Restore does nothing.
    /// </summary>
    private sealed class FindOptions
    {
        private readonly dynamic? _find;
        private readonly bool _matchCase, _matchWholeWord, _matchWildcards, _matchSoundsLike, _matchAllWordForms, _forward, _format;
        private readonly int _wrap;

        private FindOptions(dynamic? find, bool matchCase, bool matchWholeWord, bool matchWildcards,
            bool matchSoundsLike, bool matchAllWordForms, bool forward, bool format, int wrap)
        {
            _find = find;
            _matchCase = matchCase;
            _matchWholeWord = matchWholeWord;
            _matchWildcards = matchWildcards;
            _matchSoundsLike = matchSoundsLike;
            _matchAllWordForms = matchAllWordForms;
            _forward = forward;
            _format = format;
            _wrap = wrap;
        }

        public static FindOptions Capture(dynamic app)
        {
            try
            {
                dynamic f = app.Selection.Find;
                return new FindOptions(f, (bool)f.MatchCase, (bool)f.MatchWholeWord, (bool)f.MatchWildcards,
                    (bool)f.MatchSoundsLike, (bool)f.MatchAllWordForms, (bool)f.Forward, (bool)f.Format, (int)f.Wrap);
            }
            catch (Exception ex)
            {
                AppLog.Debug("WordNavigator.FindOptions.Capture", ex);
                return new FindOptions(null, false, false, false, false, false, true, false, WdFindStop);
            }
        }

        public void Restore()
        {
            if (_find is null) return;
            try
            {
                dynamic f = _find;
                f.MatchCase = _matchCase;
                f.MatchWholeWord = _matchWholeWord;
                f.MatchWildcards = _matchWildcards;
                f.MatchSoundsLike = _matchSoundsLike;
                f.MatchAllWordForms = _matchAllWordForms;
                f.Forward = _forward;
                f.Format = _format;
                f.Wrap = _wrap;
            }
            catch (Exception ex)
            {
                AppLog.Debug("WordNavigator.FindOptions.Restore", ex);
            }
        }
    }
}
