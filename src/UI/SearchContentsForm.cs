using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// "Details…" of the content-part targets: one check box per <see cref="SearchContentKind"/>,
/// grouped as the main window's group check boxes are. Unticked kinds are saved in
/// <see cref="AppSettings.DisabledSearchContents"/>, the group ticks in the group flags.
/// With <c>showBehavior</c> it shows instead what a double-click on a hit opens, per format.
/// </summary>
public class SearchContentsForm : HelpTableForm
{
    /// <summary>Extensions, then the locale key of what a double-click does with them.</summary>
    internal static readonly (string Extensions, string Key)[] BehaviorRows =
    [
        (".xlsx / .xlsm / .xls / .csv", "DblClickRowExcel"),
        (".docx / .docm", "DblClickRowWord"),
        (".pptx / .pptm / .ppsx", "DblClickRowPowerPoint"),
        (".ods / .odt / .odp", "DblClickRowOdf"),
        (".pdf", "DblClickRowPdf"),
        (".md", "DblClickRowMarkdown"),
        (".txt / .log …", "DblClickRowText"),
        (".gsheet / .gdoc / .gslides", "DblClickRowGoogle"),
        ("📁", "DblClickRowFolder"),
    ];

    /// <summary>
    /// The order of this table is the order of the group panels. Each group is paired with the
    /// AppSettings flag that its group tick reads and writes.
    /// </summary>
    private static readonly (SearchContentGroup Group, Func<AppSettings, bool> Get, Action<AppSettings, bool> Set)[] Groups =
    [
        (SearchContentGroup.Body, s => s.SearchCells, (s, v) => s.SearchCells = v),
        (SearchContentGroup.Shapes, s => s.SearchShapes, (s, v) => s.SearchShapes = v),
        (SearchContentGroup.Comments, s => s.SearchComments, (s, v) => s.SearchComments = v),
        (SearchContentGroup.Formulas, s => s.SearchFormulas, (s, v) => s.SearchFormulas = v),
        (SearchContentGroup.Others, s => s.SearchAuxParts, (s, v) => s.SearchAuxParts = v),
        (SearchContentGroup.Hidden, s => s.SearchHidden, (s, v) => s.SearchHidden = v),
    ];

    public SearchContentsForm(AppSettings settings, bool showBehavior)
        : base(LocaleManager.Get(showBehavior ? "DblClickHelpTitle" : "SearchContentsTitle"))
    {
        // The behaviour view is a single table, so it gets a shorter window than the six group
        // panels.
        ClientSize = new Size(UiLayout.Px(620), UiLayout.Px(showBehavior ? 560 : 680));
        MinimumSize = new Size(UiLayout.Px(420), UiLayout.Px(300));
        if (showBehavior)
        {
            Stack.Controls.Add(NoteLabel(LocaleManager.Get("DblClickHelpIntro"), 24));
            Stack.Controls.Add(HelpTables.Build(this,
                [LocaleManager.Get("ColExtension"), LocaleManager.Get("DblClickHelpAction")], [35, 65],
                BehaviorRows.Select(r => new[] { r.Extensions, LocaleManager.Get(r.Key) }).ToArray()));
        }
        else
        {
            Stack.Controls.Add(NoteLabel(LocaleManager.Get("SearchContentsIntro"), 24));
            foreach (var group in Groups)
                Stack.Controls.Add(GroupPanel(settings, group.Group, group.Get, group.Set));
        }
        AddBottomSpacer(20);
        FinishPage();
    }

    private Panel GroupPanel(AppSettings settings, SearchContentGroup group,
        Func<AppSettings, bool> getGroup, Action<AppSettings, bool> setGroup)
    {
        int rowH = UiLayout.CheckRowHeight;
        int colW = UiLayout.Px(280);
        var kinds = SearchContentKinds.InGroup(group);
        // One row for the group box, plus the kinds laid out two per row and rounded up. For
        // example, 5 kinds give (5 + 1) / 2 = 3 rows, so 4 rows in all.
        var panel = new Panel { Width = colW * 2 + UiLayout.Px(24), Height = rowH * (1 + (kinds.Count + 1) / 2) + UiLayout.Px(8) };
        var groupChk = new CheckBox
        {
            Left = 0, Top = 0, Width = colW * 2, Height = rowH, Checked = getGroup(settings),
            Font = UiFont.Get(LocaleManager.UiFontFamily, UiFont.SizeStandard, FontStyle.Bold),
            Text = LocaleManager.Get("SearchContentGroup_" + SearchContentKinds.GroupId(group)),
        };
        // The group tick writes only its own group flag. The kind boxes below keep their state.
        groupChk.CheckedChanged += (_, _) => settings.Update(s => setGroup(s, groupChk.Checked));
        panel.Controls.Add(groupChk);
        for (int i = 0; i < kinds.Count; i++)
        {
            // The label key is the part after the first '|'. A key without '|' gives IndexOf -1,
            // and the whole key is then used.
            string key = SearchContentKinds.Key(kinds[i]);
            // Kind i goes to column i % 2 and row 1 + i / 2. For example, i = 3 lands in the right
            // column of the third row, under the group box and indented by 24 px.
            var chk = new CheckBox
            {
                Left = UiLayout.Px(24) + colW * (i % 2), Top = rowH * (1 + i / 2), Width = colW - UiLayout.Px(8), Height = rowH,
                Checked = !settings.DisabledSearchContents.Contains(key, StringComparer.OrdinalIgnoreCase),
                Text = LocaleManager.Get("SearchContent_" + key.Substring(key.IndexOf('|') + 1)),
            };
            // Removing every case-insensitive match before adding keeps at most one entry per key,
            // so ticking and unticking repeatedly never piles up duplicates. Each change is saved
            // at once through settings.Update.
            chk.CheckedChanged += (_, _) => settings.Update(s =>
            {
                s.DisabledSearchContents.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                if (!chk.Checked) s.DisabledSearchContents.Add(key);
            });
            panel.Controls.Add(chk);
        }
        return panel;
    }
}
