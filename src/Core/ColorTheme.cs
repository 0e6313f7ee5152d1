using System.Drawing;

namespace Sylavo.Core;

/// <summary>アプリケーション全体に適用する配色</summary>
public sealed class ColorTheme
{
    public string Key { get; }
    public Color Window { get; }
    public Color Surface { get; }
    public Color AltRow { get; }
    public Color Text { get; }
    public Color Accent { get; }
    public Color AccentText { get; }
    public Color ButtonBack { get; }
    public Color ButtonText { get; }
    public Color Header { get; }
    public Color HeaderText { get; }
    public Color Border { get; }
    public Color MenuHover { get; }
    public Color ProgressFill { get; }
    public Color ProgressTrack { get; }
    public Color SortGlyph { get; }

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
        SortGlyph = Hex(sortGlyph);
    }

    /// <summary>
    /// ColorTranslator.FromHtml accepts "#RRGGBB" and also named colours. Input that cannot be
    /// parsed throws, so a bad theme entry fails when the theme is built.
    /// </summary>
    private static Color Hex(string h) => ColorTranslator.FromHtml(h);
}
