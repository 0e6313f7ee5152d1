using System.Drawing;
using System.Windows.Forms;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Shared "framed input" drawing: a 1-pixel rounded-corner border drawn through
/// <c>UiLayout.PaintRoundedCorners</c>.
/// </summary>
internal static class InputBorder
{
    public static void Draw(Graphics g, Color color, Control c) => UiLayout.PaintRoundedCorners(c, g, color, 1);
}

/// <summary>
/// Input shell (v1.0.12): the control is one inner <see cref="TextBox"/> without its own border,
/// framed by this host's rounded border (accent when focused) and vertically centred inside it.
/// </summary>
public sealed class InputHost : Panel
{
    public TextBox Inner { get; }

    public InputHost(TextBox inner)
    {
        Inner = inner;
        // The host draws the only frame; a native border would show a second one.
        inner.BorderStyle = BorderStyle.None;
        inner.Tag = "inputInner";
        Height = UiLayout.ControlHeight;
        DoubleBuffered = true;
        // The rounded border follows the size, so every resize repaints it.
        ResizeRedraw = true;
        Controls.Add(inner);
        // The border colour depends on the inner box's focus, so focus changes must repaint the
        // host.
        inner.GotFocus += (_, _) => Invalidate();
        inner.LostFocus += (_, _) => Invalidate();
        Click += (_, _) => inner.Focus();   // clicks on the padding focus the editor
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int pad = UiLayout.Px(8);
        Inner.Left = pad;
        // Floor of 10 keeps the editor usable when the host is narrower than the padding.
        Inner.Width = Math.Max(10, Width - pad * 2);
        // Centring the inner box by hand keeps its own height; the floor of 1 keeps it off the top
        // border when it is taller than the host.
        Inner.Top = Math.Max(1, (Height - Inner.Height) / 2);   // vertically centred, not docked
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var theme = ThemeManager.Current;
        UiLayout.PaintRoundedCorners(this, e.Graphics, Inner.Focused ? theme.Accent : BorderedComboBox.InputBorderColor, 1);
    }
}
