/*
 * Builds, themes and places the hint panel that lists reasons a search may have found nothing.
 * LayoutNoHitHint sets localized fonts and text, takes the bullet keys from NoHitHints.Select over
 * the snapshot of the search controls that BuildNoHitState returns, measures the wrapped text to
 * size the panel, and pins it near the top-left of the results area. That area starts below the
 * active grid's column headers. Both layout and theming return early while _noHitHint is null, so
 * callers need not check whether the panel exists yet.
 */
using Sylavo.Core;
using Sylavo.Core.Ocr;

namespace Sylavo.UI;

public partial class MainForm
{
    private void ApplyNoHitHintTheme()
    {
        if (_noHitHint == null) return;
        var t = ThemeManager.Current;
        _noHitHint.BackColor = t.Surface;
        _noHitHint.ForeColor = t.Text;
        // Title and body are transparent so the panel's Surface colour shows through behind them.
        _noHitHint.Title.BackColor = Color.Transparent;
        _noHitHint.Title.ForeColor = t.Text;
        _noHitHint.Body.BackColor = Color.Transparent;
        _noHitHint.Body.ForeColor = t.Text;
        _noHitHint.CloseButton.FlatStyle = FlatStyle.Flat;
        _noHitHint.CloseButton.BackColor = t.Surface;
        _noHitHint.CloseButton.ForeColor = t.Text;
        // The flat close button's border matches the surface, so it has no visible outline.
        _noHitHint.CloseButton.FlatAppearance.BorderColor = t.Surface;
        _noHitHint.Invalidate();
    }

    private void LayoutNoHitHint()
    {
        if (_noHitHint == null) return;
        // Title and body use the same DPI-scaled size and differ only in weight.
        var bodyFont = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard * _dpiFontFactor, FontStyle.Regular);
        var titleFont = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard * _dpiFontFactor, FontStyle.Bold);
        _noHitHint.Title.Font = titleFont;
        _noHitHint.Body.Font = bodyFont;
        _noHitHint.Title.Text = L("HintNoHitTitle");
        var state = BuildNoHitState();
        _noHitHint.Body.Text = string.Join(
            Environment.NewLine,
            NoHitHints.Select(state).Select(key => HintBullet + L(key)));
        _noHitHint.CloseButton.AccessibleName = L("HintClose");

        var area = ResultAreaBounds();
        // This is the room left after a margin on both sides, floored at 1 so later sizes stay
        // positive.
        int maxWidth = Math.Max(1, area.Width - UiLayout.Px(HintMargin) * 2);
        // The minimum width wins over the available width, so in a narrow area the panel can be
        // wider than the area.
        int width = Math.Max(UiLayout.Px(HintMinWidth), Math.Min(UiLayout.Px(HintMaxWidth), maxWidth));
        int textWidth = Math.Max(1, width - UiLayout.Px(HintPadding) * 2);
        // The title row leaves room for the close button and its gap on the right.
        int titleWidth = Math.Max(1, textWidth - UiLayout.Px(HintCloseSize) - UiLayout.Px(HintCloseGap));
        // Heights are measured with word wrap at a fixed width and unlimited height, so the panel
        // grows to fit every line.
        var titleSize = TextRenderer.MeasureText(_noHitHint.Title.Text, titleFont, new Size(titleWidth, int.MaxValue), TextFormatFlags.WordBreak);
        var bodySize = TextRenderer.MeasureText(_noHitHint.Body.Text, bodyFont, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
        int bodyTop = UiLayout.Px(HintPadding) + titleSize.Height + UiLayout.Px(HintRowGap);
        int height = bodyTop + bodySize.Height + UiLayout.Px(HintPadding);
        _noHitHint.Size = new Size(width, height);
        _noHitHint.Title.Bounds = new Rectangle(UiLayout.Px(HintPadding), UiLayout.Px(HintPadding), titleWidth, titleSize.Height);
        _noHitHint.Body.Bounds = new Rectangle(UiLayout.Px(HintPadding), bodyTop, textWidth, bodySize.Height);
        _noHitHint.CloseButton.Size = new Size(UiLayout.Px(HintCloseSize), UiLayout.Px(HintCloseSize));
        _noHitHint.CloseButton.Location = new Point(width - UiLayout.Px(HintPadding) - UiLayout.Px(HintCloseSize), UiLayout.Px(HintPadding));
        // The panel prefers area.Left + margin but is pulled left to keep its right edge inside
        // the area, never past 0. For example, Left 0, Right 300, width 320 and margin 12 give
        // min(12, -20) = -20, which is clamped to 0.
        int left = Math.Max(0, Math.Min(area.Left + UiLayout.Px(HintMargin), area.Right - width));
        int top = Math.Max(0, Math.Min(area.Top + UiLayout.Px(HintMargin), area.Bottom - height));
        _noHitHint.Location = new Point(left, top);
        // Brought to front so the result grids do not cover it.
        _noHitHint.BringToFront();
    }

    private Rectangle ResultAreaBounds()
    {
        var display = _resultTabs.DisplayRectangle;
        // Subtracting the header height keeps the hint below the column headers; with no grid tab
        // selected it is 0.
        int headerHeight = ActiveResultGrid()?.ColumnHeadersHeight ?? 0;
        return new Rectangle(
            _resultTabs.Left + display.Left,
            _resultTabs.Top + display.Top + headerHeight,
            Math.Max(1, display.Width),
            Math.Max(1, display.Height - headerHeight));
    }

    private NoHitHints.State BuildNoHitState()
    {
        bool noFilesScanned = SearchedFileCount == 0;
        // A kind counts as switched off only when it is unchecked and also available, so
        // unavailable kinds are not reported.
        bool someKindOff = Enumerable.Range(0, _kind.Length).Any(i => !_kind[i] && KindAvailable(i));
        // Width distinction is reported only when its checkbox is laid out. Cell targets count as
        // off if any one of cell, shape or comment is unchecked.
        return new NoHitHints.State(
            NoFilesScanned: noFilesScanned,
            UseRegex: _regexChk.Checked,
            ExactMatch: _exactMatchChk.Checked,
            SomeKindOff: someKindOff,
            RecursiveOff: !_recursiveChk.Checked,
            SomeFormatOff: _settings.DisabledSearchTargets.Count > 0,
            CaseSensitive: _caseSensitiveChk.Checked,
            DistinguishWidth: IsLaidOut(_fullWidthChk) && _fullWidthChk.Checked,
            SomeCellTargetOff: !_cellChk.Checked || !_shapeChk.Checked || !_commentChk.Checked,
            ImageTabShown: ImageTabAvailable());
    }
}
