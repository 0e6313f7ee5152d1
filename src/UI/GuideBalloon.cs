using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// First-run guide balloon: a message with Next, Try-a-sample and Skip, framed by a rounded
/// accent border. The owner sets the texts, colours and the layout of the parts.
/// </summary>
public sealed class GuideBalloon : Panel
{
    public Label Message { get; } = new() { AutoSize = false, UseMnemonic = false };

    public Button NextButton { get; } = new();

    public Button TryButton { get; } = new();

    public LinkLabel SkipLink { get; } = new() { AutoSize = true };

    public GuideBalloon()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        Controls.AddRange(new Control[] { Message, NextButton, TryButton, SkipLink });
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        UiLayout.PaintRoundedCorners(this, e.Graphics, ThemeManager.Current.Accent, 1);
    }
}
