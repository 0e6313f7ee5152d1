using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Floating hint card over the results (title, body, close button) with a rounded border. The
/// owner sets the texts, colours and the layout of the parts.
/// </summary>
public sealed class HintPanel : Panel
{
    public Label Title { get; } = new() { AutoSize = false, UseMnemonic = false };

    public Label Body { get; } = new() { AutoSize = false, UseMnemonic = false };

    public Button CloseButton { get; } = new() { Text = "×", TabStop = false, Padding = Padding.Empty };

    public HintPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        Controls.AddRange(new Control[] { Title, Body, CloseButton });
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        UiLayout.PaintRoundedCorners(this, e.Graphics, ThemeManager.Current.Border, 1);
    }
}
