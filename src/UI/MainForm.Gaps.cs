using System.Media;
using Sylavo.Core;

namespace Sylavo.UI;

public partial class MainForm : Form
{
    // The "only one kind" upgrade prompt of the locked edition shows once per window.
    private bool _kindUpsellShown;

    private bool _contextMenuHidesTooltip;

    /// <summary>
    /// While set, the grids' cell tooltips are off, so none stays over an open header menu. Every
    /// header menu clears it when it closes.
    /// </summary>
    private bool ContextMenuHidesTooltip
    {
        get => _contextMenuHidesTooltip;
        set
        {
            if (_contextMenuHidesTooltip == value) return;
            _contextMenuHidesTooltip = value;
            foreach (var g in ColumnFillGrids) g.ShowCellToolTips = !value;
        }
    }

    /// <summary>A padding given in px at 96 DPI, scaled to the current DPI.</summary>
    private static Padding ScaledPadding(int left, int top, int right, int bottom)
        => new(UiLayout.Px(left), UiLayout.Px(top), UiLayout.Px(right), UiLayout.Px(bottom));

    /// <summary>A one-line hint in the status bar; an error hint also sounds the warning.</summary>
    private void StatusHint(string text, bool error = false)
    {
        _statusLabel.Text = text;
        if (error) SystemSounds.Exclamation.Play();
    }

    /// <summary>
    /// Adds a choice to a popup menu. The click closes the menu first and runs
    /// <paramref name="choose"/> afterwards, so a re-sort and repaint never lands on the open menu.
    /// </summary>
    private void AddPopupMenuItem(ContextMenuStrip menu, string label, Action choose, bool isChecked = false)
    {
        var item = new ToolStripMenuItem(label) { Checked = isChecked };
        item.Click += (_, _) =>
        {
            menu.Close(ToolStripDropDownCloseReason.ItemClicked);
            BeginInvoke(choose);
        };
        menu.Items.Add(item);
    }

    /// <summary>
    /// Ticks each column toggle (its Tag is the column) by the column's visibility. A click flips
    /// the tick before the Click handler runs, so the handler reads the wanted state.
    /// </summary>
    private static void RefreshColumnToggles(IEnumerable<ToolStripMenuItem> toggles, DataGridView g)
    {
        foreach (var item in toggles)
        {
            item.CheckOnClick = true;
            item.Checked = item.Tag is DataGridViewColumn col && col.DataGridView == g && col.Visible;
        }
    }

    /// <summary>Puts the grid's columns in <paramref name="order"/> and saves it (the default order is saved as none).</summary>
    private void SetColumnOrder(DataGridView g, IReadOnlyList<string> order)
    {
        ApplyColumnOrder(g, order);
        // Slack filling waits while an order is applied, so it runs once here.
        FillColumnSlack(g);
        string key = GridKeyOf(g);
        _settings.Update(s => s.SetResultColumnOrder(key, order));
    }

    /// <summary>
    /// Shows the available tabs among <paramref name="keys"/> and hides the other available ones,
    /// keeping the saved order. An unavailable tab keeps its saved hidden state. With
    /// <paramref name="autoSelect"/>, the first tab that was hidden before is selected.
    /// </summary>
    private void SetVisibleTabs(IEnumerable<string> keys, bool autoSelect)
    {
        var show = new HashSet<string>(keys, StringComparer.Ordinal);
        var saved = TabVisibility.Normalize(_settings.ResultHiddenTabs);
        var before = VisibleTabKeys();
        // The order is taken from the strip before it changes, as SetTabHidden does.
        var order = CurrentTabOrder();
        // Normalize keeps one per-kind tab visible when the set would hide them all.
        var hidden = TabVisibility.Normalize(
            TabOrder.Default.Where(k => IsTabAvailable(k) ? !show.Contains(k) : saved.Contains(k))).ToList();
        _settings.Update(s => { s.ResultHiddenTabs = hidden; s.ResultTabOrder = order; });
        ApplyTabOrder(order);

        var after = VisibleTabKeys();
        if (autoSelect && after.FirstOrDefault(k => !before.Contains(k)) is { } first)
            _resultTabs.SelectedTab = TabOfKey(first);
        bool kindHidden = before.Any(k => !after.Contains(k) && KindOfTab(TabOfKey(k)) >= 0);
        if (kindHidden) { ApplyHiddenTabKinds(); UpdateActionButtons(); }
        // The image tab's visibility and the kinds both change what the preview counts.
        if (kindHidden || before.Contains(TabOrder.Image) != after.Contains(TabOrder.Image)) StartFolderPreview();
        _resultTabs.Invalidate();
    }

    /// <summary>
    /// Popup menus whose themed painting still applies: a menu leaves the tracking once it is
    /// disposed or being disposed, and is then not themed again.
    /// </summary>
    private static class HidBorderPainting
    {
        public static bool IsTracked(ToolStrip strip) => !strip.IsDisposed && !strip.Disposing;
    }
}
