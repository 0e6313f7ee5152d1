using System.Runtime.InteropServices;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Combo box framed by a 1-pixel rounded border drawn over the native one (accent while focused).
/// It can draw its own items centred vertically, and it can take a pasted folder path.
/// </summary>
public sealed class BorderedComboBox : ComboBox
{
    private const int WM_PAINT = 0x000F;
    private const int CB_SETITEMHEIGHT = 0x0153;

    private bool _centerText;
    private int _outerHeight;

    /// <summary>Border colour of input boxes: the theme's border, darkened toward the text so inputs stand out from cards.</summary>
    public static Color InputBorderColor =>
        ThemeManager.Blend(ThemeManager.Current.Border, ThemeManager.Current.Text, 0.25);

    /// <summary>
    /// When on, Ctrl+V and Shift+Insert paste a folder path: the first file copied in Explorer, or
    /// the clipboard text's first line without surrounding quotes.
    /// </summary>
    public bool EnableFolderPathPaste { get; set; }

    /// <summary>When on, the box draws its items itself, left-aligned and centred vertically.</summary>
    public bool CenterTextOwnerDraw
    {
        get => _centerText;
        set
        {
            _centerText = value;
            if (value) DrawMode = DrawMode.OwnerDrawFixed;
        }
    }

    /// <summary>
    /// List rows are <paramref name="itemHeight"/> tall while the closed box is
    /// <paramref name="outerHeight"/> tall.
    /// </summary>
    public void SetOwnerDrawItemHeight(int itemHeight, int outerHeight)
    {
        _outerHeight = outerHeight;
        ItemHeight = itemHeight;
        ApplyOuterHeight();
    }

    private void ApplyOuterHeight()
    {
        if (_outerHeight <= 0) return;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && IsHandleCreated)
        {
            // ItemHeight sizes both the list rows and the selection field; index -1 resizes the
            // selection field alone, keeping the native frame around it.
            int frame = Height - ItemHeight;
            SendMessage(Handle, CB_SETITEMHEIGHT, new IntPtr(-1), new IntPtr(Math.Max(1, _outerHeight - frame)));
        }
        else
        {
            Height = _outerHeight;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyOuterHeight();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != WM_PAINT) return;
        using var g = CreateGraphics();
        UiLayout.PaintRoundedCorners(this, g, ContainsFocus ? ThemeManager.Current.Accent : InputBorderColor, 1);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (!_centerText)
        {
            base.OnDrawItem(e);
            return;
        }
        var theme = ThemeManager.Current;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (var back = new SolidBrush(selected ? theme.Accent : theme.Surface))
            e.Graphics.FillRectangle(back, e.Bounds);
        if (e.Index < 0) return;
        var text = GetItemText(Items[e.Index]);
        var textRect = Rectangle.FromLTRB(e.Bounds.Left + UiLayout.Px(4), e.Bounds.Top, e.Bounds.Right, e.Bounds.Bottom);
        TextRenderer.DrawText(e.Graphics, text, e.Font ?? Font, textRect, selected ? theme.AccentText : theme.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (EnableFolderPathPaste && DropDownStyle != ComboBoxStyle.DropDownList
            && (keyData == (Keys.Control | Keys.V) || keyData == (Keys.Shift | Keys.Insert)))
        {
            var path = ClipboardFolderPath();
            if (path != null)
            {
                SelectedText = path;
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>The path the clipboard holds, or null when it holds no usable text.</summary>
    private static string? ClipboardFolderPath()
    {
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                if (files.Count > 0) return files[0];
            }
            return Clipboard.ContainsText() ? FolderPathFromText(Clipboard.GetText()) : null;
        }
        catch (ExternalException)
        {
            // Another process holds the clipboard: the default paste runs instead.
            return null;
        }
    }

    /// <summary>First non-blank line, trimmed, without the quotes of Explorer's "Copy as path".</summary>
    internal static string? FolderPathFromText(string text)
    {
        var line = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0);
        if (line == null) return null;
        line = line.Trim('"').Trim();
        return line.Length > 0 ? line : null;
    }

    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
