/*
 * Builds a heading outline pane docked left of the viewer and keeps it in step with the panes. The
 * tree is filled from the source text's headings, and a click on a heading scrolls the panes to
 * its line. A timer polls the visible top line and selects the heading in view. _outlineSelecting
 * marks selections made in code so AfterSelect ignores them, and _outlineTracking keeps polls from
 * overlapping. After a jump, _outlineHold pauses tracking until the top line moves away from where
 * the jump left it.
 */
using Sylavo.Core;
using static System.FormattableString;

namespace Sylavo.UI;

// Heading outline rail.
public partial class MarkdownViewerForm
{
    private void InitOutline()
    {
        _outlineTree = new TreeView
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            HideSelection = false,
            ShowLines = true,
            FullRowSelect = false,
            Name = "MdViewerOutlineTree"
        };
        _outlineTree.AfterSelect += (_, e) =>
        {
            // Selections made in code (guard flag set, or action Unknown) must not navigate; only
            // user picks jump.
            if (_outlineSelecting || e.Action == TreeViewAction.Unknown)
                return;
            if (e.Node?.Tag is int index)
                GoToHeading(index);
        };
        // Same-node reselect: a click on the already selected row jumps again
        _outlineTree.NodeMouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left)
                return;
            var node = e.Node;
            if (node is null || node != _outlineTree.SelectedNode)
                return;
            // Node.Bounds covers only the label, so clicks on the expand glyph or empty row space
            // do not jump.
            if (node.Tag is int index && node.Bounds.Contains(e.Location))
                GoToHeading(index);
        };

        _outlineHeader = PaneHeader(L("MdViewerOutlineTitle"));
        _outlineHeader.Visible = true;

        _outlineHost = new Panel { Dock = DockStyle.Left, Width = UiLayout.Px(OutlineLogicalWidth) };
        _outlineHost.Controls.Add(_outlineTree);
        _outlineHost.Controls.Add(_outlineHeader);
        _outlineTree.BringToFront();

        // Left dock added outermost: sits between the outline and the viewer panes.
        _outlineSplitter = new Splitter
        {
            Dock = DockStyle.Left,
            Width = UiLayout.Px(SplitterLogicalWidth),
            MinSize = UiLayout.Px(80),
            MinExtra = UiLayout.Px(PaneMinLogicalWidth)
        };

        Controls.Add(_outlineHost);
        Controls.Add(_outlineSplitter);
        // Docking is laid out from the back of the z-order, so this order puts the outline
        // outermost, then the splitter, and lets _body fill the rest.
        _outlineHost.BringToFront();
        _outlineSplitter.BringToFront();
        _body.BringToFront();

        _outlineTimer = new System.Windows.Forms.Timer { Interval = OutlineTrackIntervalMs };
        _outlineTimer.Tick += (_, _) =>
        {
            // Skips a tick while an earlier pass is still awaiting the preview, when there are no
            // headings, or while the form is hidden.
            if (_outlineTracking || _headings.Count == 0 || !Visible)
                return;
            AsyncHandler.Run(TrackOutlineAsync, this);
        };
        _outlineTimer.Start();
        Disposed += (_, _) =>
        {
            _outlineTimer.Dispose();
        };
    }

    private void ApplyOutlineTheme()
    {
        var c = ThemeManager.Current;
        _outlineTree.BackColor = c.Surface;
        _outlineTree.ForeColor = c.Text;
        _outlineSplitter.BackColor = c.Border;
    }

    private void FillOutline()
    {
        _headings = MarkdownOutline.Extract(_sourceText);
        _outlineNodes = new TreeNode[_headings.Count];
        // A hold left over from the previous document no longer applies.
        _outlineHold = false;
        // Clearing and rebuilding nodes fires selection events; the guard keeps them from
        // navigating.
        _outlineSelecting = true;
        _outlineTree.BeginUpdate();
        try
        {
            _outlineTree.Nodes.Clear();
            if (_headings.Count == 0)
            {
                // The placeholder has no int Tag, so clicking it never navigates.
                _outlineTree.Nodes.Add(new TreeNode(L("MdViewerNoHeadings")));
                return;
            }

            AddOutlineNodes(_outlineTree.Nodes, MarkdownOutline.BuildTree(_headings));
            // Large outlines stay collapsed; SelectOutline then highlights the nearest expanded
            // ancestor.
            if (_headings.Count <= OutlineExpandAllMaxNodes)
                _outlineTree.ExpandAll();
            _outlineTree.SelectedNode = null;
            if (_outlineTree.Nodes.Count > 0)
                _outlineTree.Nodes[0].EnsureVisible();
        }
        finally
        {
            _outlineTree.EndUpdate();
            _outlineSelecting = false;
        }
    }

    private void AddOutlineNodes(TreeNodeCollection into, IReadOnlyList<MarkdownOutline.Node> items)
    {
        foreach (var item in items)
        {
            var node = new TreeNode(item.Heading.Text) { Tag = item.Index };
            // Indexed by heading position so the tracker maps a heading index straight to its
            // node.
            _outlineNodes[item.Index] = node;
            into.Add(node);
            AddOutlineNodes(node.Nodes, item.Children);
        }
    }

    private void GoToHeading(int index)
    {
        if (index < 0 || index >= _headings.Count)
            return;
        var line1 = _headings[index].Line1;
        // Line1 is 1-based while the source scroll is 0-based.
        SetSourceTopLine0(line1 - 1);
        // Invalidate the follow baseline so the next scroll sync cannot pull back.
        _lastSourceTop = -1;
        _outlineHold = true;
        // MinValue tells the tracker to record the next top line it reads as the hold baseline
        // instead of comparing against it.
        _outlineHoldTop = int.MinValue;
        if (PreviewAvailable && _webReady && _webView.CoreWebView2 is not null)
        {
            AsyncHandler.Run(() => _webView.ExecuteScriptAsync(
                Invariant($"window.__syncToLine && window.__syncToLine({line1})")), this);
        }
    }

    private async Task<int> ReadTopLine1Async()
    {
        // The preview's top line is read only when the preview is the shown tab; otherwise the
        // source pane's top line is used.
        if (PreviewAvailable && !_split && _previewShown && _webReady && _webView.CoreWebView2 is not null)
        {
            var raw = await _webView.ExecuteScriptAsync(
                "window.__getTopLine ? window.__getTopLine() : 0").ConfigureAwait(true);
            return int.TryParse(raw, out var top) ? top : 0;
        }

        return GetSourceTopLine0() + 1;
    }

    private async Task TrackOutlineAsync()
    {
        _outlineTracking = true;
        try
        {
            if (IsDisposed || _headings.Count == 0)
                return;
            var line1 = await ReadTopLine1Async().ConfigureAwait(true);
            if (IsDisposed || _headings.Count == 0)
                return;
            if (_outlineHold)
            {
                if (_outlineHoldTop == int.MinValue)
                {
                    _outlineHoldTop = line1;
                    return;
                }
                if (line1 == _outlineHoldTop)
                    return;
                _outlineHold = false;
            }
            SelectOutline(MarkdownOutline.CurrentIndex(_headings, line1));
        }
        catch (Exception ex)
        {
            AppLog.Debug("MarkdownViewerForm.TrackOutlineAsync", ex);
        }
        finally
        {
            _outlineTracking = false;
        }
    }

    private void SelectOutline(int index)
    {
        // An out-of-range index yields null, which clears the selection.
        var node = index >= 0 && index < _outlineNodes.Length ? _outlineNodes[index] : null;
        // A row inside a collapsed branch falls back to its nearest shown ancestor.
        while (node?.Parent is { } parent && (!parent.IsExpanded || !IsShownInTree(node)))
            node = parent;

        // Returning early avoids redundant EnsureVisible scrolling on every tick.
        if (_outlineTree.SelectedNode == node)
            return;
        _outlineSelecting = true;
        try
        {
            _outlineTree.SelectedNode = node;
            node?.EnsureVisible();
        }
        finally
        {
            _outlineSelecting = false;
        }
    }

    private static bool IsShownInTree(TreeNode node)
    {
        // Every ancestor must be expanded for the node to be visible; one collapsed ancestor hides
        // it.
        for (var p = node.Parent; p is not null; p = p.Parent)
        {
            if (!p.IsExpanded)
                return false;
        }

        return true;
    }

    /// <summary>Test seam: the outline tree</summary>
    internal TreeView OutlineTreeForTest => _outlineTree;

    internal int OutlineWidthForTest => _outlineHost.Width;

    internal void SelectOutlineForTest(int index) => SelectOutline(index);
}
