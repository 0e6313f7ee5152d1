using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// A card: a panel on the theme's Surface colour with a 1-pixel rounded border in the theme's
/// Border colour. ThemeManager colours it and its children.
/// </summary>
public sealed class CardPanel : Panel
{
    public CardPanel()
    {
        DoubleBuffered = true;
        // The rounded border follows the size, so every resize repaints it.
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        UiLayout.PaintRoundedCorners(this, e.Graphics, ThemeManager.Current.Border, 1);
    }
}
