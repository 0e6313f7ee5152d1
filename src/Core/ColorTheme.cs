/*
 * Defines the colour set applied across the application. It can be built either with object
 * initializers or with a constructor that parses each colour from an HTML colour string using
 * ColorTranslator.FromHtml. Colours left unset stay as Color.Empty.
 */
using System.Drawing;

namespace Sylavo.Core;

/// <summary>配色の系統</summary>
public enum ColorThemeKind { Professional, Paper, WorkTool, Assistant, Retro }

/// <summary>アプリケーション全体に適用する配色</summary>
public sealed class ColorTheme
{
    public string Key { get; init; }
    public string Title { get; init; } = "";
    public ColorThemeKind Kind { get; init; }
    public Color MirrorColor { get; init; }
    public Color Window { get; init; }
    public Color Surface { get; init; }
    public Color AltRow { get; init; }
    public Color Text { get; init; }
    public Color Accent { get; init; }
    public Color AccentText { get; init; }
    public Color ButtonBack { get; init; }
    public Color ButtonText { get; init; }
    public Color Header { get; init; }
    public Color HeaderText { get; init; }
    public Color Border { get; init; }
    public Color MenuHover { get; init; }
    public Color ProgressFill { get; init; }
    public Color ProgressTrack { get; init; }
    /// <summary>Sort arrows; a theme that gives none draws them in its header text colour.</summary>
    public Color SortGlyph { get => _sortGlyph.IsEmpty ? HeaderText : _sortGlyph; init => _sortGlyph = value; }
    private readonly Color _sortGlyph;

    /// <summary>
    /// Used with object initializers. Key stays null unless the initializer sets it.
    /// </summary>
    public ColorTheme() { }

    /// <summary>
    /// This constructor never sets Title, Kind or MirrorColor, so they keep "", Professional and
    /// Color.Empty.
    /// </summary>
    public ColorTheme(
        string key,
        string window,
        string surface,
        string altRow,
        string text,
        string accent,
        string accentText,
        string buttonBack,
        string buttonText,
        string header,
        string headerText,
        string border,
        string menuHover,
        string progressFill,
        string progressTrack,
        string sortGlyph)
    {
        Key = key;
        Window = Hex(window);
        Surface = Hex(surface);
        AltRow = Hex(altRow);
        Text = Hex(text);
        Accent = Hex(accent);
        AccentText = Hex(accentText);
        ButtonBack = Hex(buttonBack);
        ButtonText = Hex(buttonText);
        Header = Hex(header);
        HeaderText = Hex(headerText);
        Border = Hex(border);
        MenuHover = Hex(menuHover);
        ProgressFill = Hex(progressFill);
        ProgressTrack = Hex(progressTrack);
        // FromHtml turns an empty string into Color.Empty, so passing "" here makes SortGlyph fall
        // back to HeaderText.
        SortGlyph = Hex(sortGlyph);
    }

    /// <summary>
    /// A malformed colour string makes FromHtml throw, so one bad argument fails the whole
    /// constructor.
    /// </summary>
    private static Color Hex(string h) => ColorTranslator.FromHtml(h);
}
