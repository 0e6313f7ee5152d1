/*
 * Shows a help window that lists the searchable file formats as a table in the current UI
 * language. One of five static data sets is chosen by locale, and RowsFor shapes its rows using
 * the Google and OCR feature flags. The constructor stacks an intro label, the table built by
 * BuildTable and a spacer, then calls FinishPage. Once the form is shown, FitHeightToContent is
 * queued to resize the form to the wrapped content, capped by the screen's working area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>検索可能なファイル形式の一覧（ヘルプ→検索可能なファイル形式）。</summary>
public class FormatsHelpForm : HelpTableForm
{
    /// <summary>
    /// Shared by the ImageRow of all five language data sets, so the extension list stays the same
    /// in every language.
    /// </summary>
    private const string ImageExts = ".png / .jpg / .jpeg / .bmp / .gif / .tif / .tiff";

    /// <summary>
    /// IntroLines, Headers and Rows read LocaleManager.Current again on every access and cache
    /// nothing; Rows also reads both feature flags each time.
    /// </summary>
    internal static string[] IntroLines => DataFor(LocaleManager.Current).IntroLines;

    internal static string[] Headers => DataFor(LocaleManager.Current).Headers;

    internal static FormatRow[] Rows =>
        RowsFor(DataFor(LocaleManager.Current), AppFeatures.GoogleEnabled, AppFeatures.OcrEnabled);

    /// <summary>Googleの行を除き、PDF行の注記をOCR用に差し替え、OCR有効時は画像行を加える。</summary>
    internal static FormatRow[] RowsFor(FormatsData d, bool google, bool ocr)
    {
        // A row is dropped only when Google is off and every one of its extensions is a Google
        // one, so ".gsheet" goes but ".xlsx / .xlsm / .xls" stays. The PDF note is replaced only
        // when Extensions is exactly ".pdf", through a `with` copy of the record.
        var rows = d.Rows
            .Where(r => google || !IsGoogleRow(r))
            .Select(r => ocr && r.Extensions == ".pdf" ? r with { Note = d.PdfOcrNote } : r);
        // Without OCR the image row is never added.
        if (!ocr) return rows.ToArray();
        var all = new List<FormatRow>();
        all.AddRange(rows);
        // The image row goes last and has a non-empty Group, so BuildTable starts a new group and
        // colour band for it.
        all.Add(d.ImageRow);
        return all.ToArray();
    }

    /// <summary>行の拡張子がすべてGoogleの形式かどうか。</summary>
    internal static bool IsGoogleRow(FormatRow r) =>
        r.Extensions.SplitTrimmed('/')
         .All(e => SearchTargets.IsGoogleExtension(e));

    /// <summary>
    /// One width per column, in header order, summing to 100. BuildTable takes the column count
    /// from the headers, which number four in every data set, so the two counts must match.
    /// </summary>
    private static readonly float[] ColumnPercents = { 17, 29, 24, 30 };

    /// <summary>
    /// An empty Group marks a row that continues the group named by the nearest row above it.
    /// </summary>
    internal sealed record FormatRow(string Group, string Format, string Extensions, string Note);

    internal sealed record FormatsData(string[] IntroLines, string[] Headers, FormatRow[] Rows,
        string PdfOcrNote, FormatRow ImageRow);

    /// <summary>
    /// Any language not listed falls back to the Japanese data.
    /// </summary>
    internal static FormatsData DataFor(AppLanguage lang) => lang switch
    {
        AppLanguage.English => En,
        AppLanguage.ChineseSimplified => ZhCn,
        AppLanguage.ChineseTraditional => ZhTw,
        AppLanguage.Korean => Ko,
        _ => Ja,
    };

    /// <summary>
    /// A row with a group name always comes before its blank-group rows, and BuildTable relies on
    /// that order for row spans. Every Google row has an empty Group, so filtering them out never
    /// leaves later rows without their group heading.
    /// </summary>
    private static readonly FormatsData Ja = new(
        IntroLines: new[] { "検索可能なファイル形式は下表のとおりです。" },
        Headers: new[] { "検索グループ", "ファイル形式", "拡張子", "備考" },
        Rows: new FormatRow[]
        {
            new("スプレッドシート", "Microsoft Excel", ".xlsx / .xlsm / .xls", "旧バイナリ形式の.xlsbは対象外"),
            new("", "OpenDocument Spreadsheet", ".ods", ""),
            new("", "CSV(Comma-Separated Values)", ".csv", ""),
            new("", "Google Sheets", ".gsheet", ""),
            new("ドキュメント", "Microsoft Word", ".docx / .docm", "旧バイナリ形式の.docは対象外"),
            new("", "Microsoft PowerPoint", ".pptx / .pptm / .ppsx", "旧バイナリ形式の.ppt/.ppsは対象外"),
            new("", "OpenDocument Text", ".odt", ""),
            new("", "OpenDocument Presentation", ".odp", ""),
            new("", "Google Docs", ".gdoc", ""),
            new("", "Google Slides", ".gslides", ""),
            new("", "PDF", ".pdf", ""),
            new("テキスト", "テキスト(標準)", ".txt / .csv / .log", ""),
            new("", "テキスト(任意)", "任意の拡張子を登録可能", ""),
            new("", "Markdown", ".md", ""),
        },
        PdfOcrNote: "画像内の文字はOCR有効時のみ",
        ImageRow: new("画像", "画像ファイル", ImageExts,
            "OCR有効時のみ。GIFアニメは1コマ目のみ検索対象。.webp・.svg等は対象外"));

    /// <summary>
    /// Same rows, order and grouping as the Japanese set; only the text is translated.
    /// </summary>
    private static readonly FormatsData En = new(
        IntroLines: new[] { "The searchable file formats are listed in the table below." },
        Headers: new[] { "Search group", "File format", "Extension", "Notes" },
        Rows: new FormatRow[]
        {
            new("Spreadsheet", "Microsoft Excel", ".xlsx / .xlsm / .xls", "The legacy binary format .xlsb is not supported"),
            new("", "OpenDocument Spreadsheet", ".ods", ""),
            new("", "CSV(Comma-Separated Values)", ".csv", ""),
            new("", "Google Sheets", ".gsheet", ""),
            new("Document", "Microsoft Word", ".docx / .docm", "The legacy binary format .doc is not supported"),
            new("", "Microsoft PowerPoint", ".pptx / .pptm / .ppsx", "The legacy binary formats .ppt/.pps are not supported"),
            new("", "OpenDocument Text", ".odt", ""),
            new("", "OpenDocument Presentation", ".odp", ""),
            new("", "Google Docs", ".gdoc", ""),
            new("", "Google Slides", ".gslides", ""),
            new("", "PDF", ".pdf", ""),
            new("Text", "Text (standard)", ".txt / .csv / .log", ""),
            new("", "Text (custom)", "Any extension can be registered", ""),
            new("", "Markdown", ".md", ""),
        },
        PdfOcrNote: "Text in images only when OCR is enabled",
        ImageRow: new("Images", "Image files", ImageExts,
            "Only when OCR is enabled. Only the first frame of animated GIFs is searched. .webp, .svg, etc. are not supported"));

    private static readonly FormatsData ZhCn = new(
        IntroLines: new[] { "下表列出了可检索的文件格式。" },
        Headers: new[] { "检索分组", "文件格式", "扩展名", "备注" },
        Rows: new FormatRow[]
        {
            new("电子表格", "Microsoft Excel", ".xlsx / .xlsm / .xls", "不支持旧的二进制格式 .xlsb"),
            new("", "OpenDocument Spreadsheet", ".ods", ""),
            new("", "CSV(Comma-Separated Values)", ".csv", ""),
            new("", "Google Sheets", ".gsheet", ""),
            new("文档", "Microsoft Word", ".docx / .docm", "不支持旧的二进制格式 .doc"),
            new("", "Microsoft PowerPoint", ".pptx / .pptm / .ppsx", "不支持旧的二进制格式 .ppt/.pps"),
            new("", "OpenDocument Text", ".odt", ""),
            new("", "OpenDocument Presentation", ".odp", ""),
            new("", "Google Docs", ".gdoc", ""),
            new("", "Google Slides", ".gslides", ""),
            new("", "PDF", ".pdf", ""),
            new("文本", "文本(标准)", ".txt / .csv / .log", ""),
            new("", "文本(自定义)", "可注册任意扩展名", ""),
            new("", "Markdown", ".md", ""),
        },
        PdfOcrNote: "图像中的文字仅限启用 OCR 时",
        ImageRow: new("图像", "图像文件", ImageExts,
            "仅限启用 OCR 时。动态 GIF 仅检索第一帧。不支持 .webp、.svg 等"));

    private static readonly FormatsData ZhTw = new(
        IntroLines: new[] { "下表列出可檢索的檔案格式。" },
        Headers: new[] { "檢索群組", "檔案格式", "副檔名", "備註" },
        Rows: new FormatRow[]
        {
            new("試算表", "Microsoft Excel", ".xlsx / .xlsm / .xls", "不支援舊版二進位格式 .xlsb"),
            new("", "OpenDocument Spreadsheet", ".ods", ""),
            new("", "CSV(Comma-Separated Values)", ".csv", ""),
            new("", "Google Sheets", ".gsheet", ""),
            new("文件", "Microsoft Word", ".docx / .docm", "不支援舊版二進位格式 .doc"),
            new("", "Microsoft PowerPoint", ".pptx / .pptm / .ppsx", "不支援舊版二進位格式 .ppt/.pps"),
            new("", "OpenDocument Text", ".odt", ""),
            new("", "OpenDocument Presentation", ".odp", ""),
            new("", "Google Docs", ".gdoc", ""),
            new("", "Google Slides", ".gslides", ""),
            new("", "PDF", ".pdf", ""),
            new("文字", "文字(標準)", ".txt / .csv / .log", ""),
            new("", "文字(自訂)", "可登錄任意副檔名", ""),
            new("", "Markdown", ".md", ""),
        },
        PdfOcrNote: "圖片中的文字僅限啟用 OCR 時",
        ImageRow: new("圖片", "圖片檔案", ImageExts,
            "僅限啟用 OCR 時。動態 GIF 僅檢索第一個影格。不支援 .webp、.svg 等"));

    private static readonly FormatsData Ko = new(
        IntroLines: new[] { "검색 가능한 파일 형식은 아래 표와 같습니다." },
        Headers: new[] { "검색 그룹", "파일 형식", "확장자", "비고" },
        Rows: new FormatRow[]
        {
            new("스프레드시트", "Microsoft Excel", ".xlsx / .xlsm / .xls", "구 바이너리 형식 .xlsb는 대상 외"),
            new("", "OpenDocument Spreadsheet", ".ods", ""),
            new("", "CSV(Comma-Separated Values)", ".csv", ""),
            new("", "Google Sheets", ".gsheet", ""),
            new("문서", "Microsoft Word", ".docx / .docm", "구 바이너리 형식 .doc는 대상 외"),
            new("", "Microsoft PowerPoint", ".pptx / .pptm / .ppsx", "구 바이너리 형식 .ppt/.pps는 대상 외"),
            new("", "OpenDocument Text", ".odt", ""),
            new("", "OpenDocument Presentation", ".odp", ""),
            new("", "Google Docs", ".gdoc", ""),
            new("", "Google Slides", ".gslides", ""),
            new("", "PDF", ".pdf", ""),
            new("텍스트", "텍스트(표준)", ".txt / .csv / .log", ""),
            new("", "텍스트(사용자 지정)", "임의의 확장자를 등록할 수 있음", ""),
            new("", "Markdown", ".md", ""),
        },
        PdfOcrNote: "이미지 속 문자는 OCR 사용 시에만",
        ImageRow: new("이미지", "이미지 파일", ImageExts,
            "OCR 사용 시에만. 애니메이션 GIF는 첫 프레임만 검색 대상. .webp·.svg 등은 대상 외"));

    /// <summary>
    /// Controls are added to Stack in display order, and FinishPage runs only after all content is
    /// in place.
    /// </summary>
    public FormatsHelpForm() : base(LocaleManager.Get("FormatsHelpTitle"))
    {
        Stack.Controls.Add(NoteLabel(string.Join("\n", IntroLines), 24));
        Stack.Controls.Add(BuildTable());
        AddBottomSpacer(20);

        FinishPage();
    }

    protected override void OnShown(EventArgs e)
    {
        // BeginInvoke queues the fit to run after the current message, once the table has been
        // laid out and wrapped at the shown width.
        base.OnShown(e);
        // 行の折り返しはこのタイミングの実幅基準なので、ここでフォームの高さだけを内容に合わせ直す
        BeginInvoke(FitHeightToContent);
    }

    /// <summary>折り返した結果の必要クライアント高さ（縦余白・各コントロールの高さと余白・フッター分）。</summary>
    internal int ContentClientHeight()
    {
        // Example: padding 16, a label 40 high with margin 6, a table 300 high with margin 6 and a
        // footer of 48 give 16 + 46 + 306 + 48 = 416.
        int h = Stack.Padding.Vertical;
        foreach (Control c in Stack.Controls) h += c.Height + c.Margin.Vertical;
        return h + UiLayout.FooterHeight;
    }

    /// <summary>
    /// 折り返した結果の内容に合わせて高さを決める。
    /// 高さは画面の作業領域を上限、最小サイズを下限とし、変化がなくなるまで最大3回繰り返す。
    /// </summary>
    internal void FitHeightToContent()
    {
        // The call is queued, so the form may already be closed when it runs.
        if (IsDisposed) return;
        Rectangle screen = Screen.FromControl(this).WorkingArea;
        int extra = Height - ClientSize.Height; // タイトルバーと枠の高さ
        // Max(1, …) keeps the cap positive even when the frame is taller than the working area.
        int maxClient = Math.Max(1, screen.Height - extra); // 作業領域に収まるクライアント高さの上限
        for (int i = 0; i < 3; i++)
        {
            // The cap is applied before the minimum, so the minimum wins if they conflict.
            // Example: content 900, cap 700, minimum client 300 gives 700; content 200 gives 300.
            int wanted = Math.Max(Math.Min(ContentClientHeight(), maxClient), MinimumSize.Height - extra);
            // A resize can rewrap the text and change the content height, so the loop repeats
            // until the height holds steady, at most three times, so it cannot go on changing for
            // ever.
            if (wanted == ClientSize.Height) break;

            int delta = wanted - ClientSize.Height;
            ClientSize = new Size(ClientSize.Width, wanted);
            // 伸縮分の半分だけ上端を動かし、作業領域内に収める
            Top = Math.Max(screen.Top, Math.Min(Top - delta / 2, screen.Bottom - Height));
            // 次の反復で読む高さを新しいサイズに合わせて更新する
            PerformLayout();
            // Lets the layout messages from the resize run, so the next ContentClientHeight reads
            // the new control heights.
            Application.DoEvents();
        }
    }

    /// <summary>
    /// 形式の一覧表。検索グループ列は続く行にまたがり、グループごとに背景色を交互にする。
    /// </summary>
    private TableLayoutPanel BuildTable()
    {
        ColorTheme theme = ThemeManager.Current;
        string[] headers = Headers;
        FormatRow[] rows = Rows;

        // Column count comes from the headers, and ColumnPercents adds one style per column.
        TableLayoutPanel table = NewTable(headers.Length);
        foreach (float pct in ColumnPercents)
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, pct));
        // One header row plus one row per format row.
        table.RowCount = 1 + rows.Length;
        // 行は幅に合わせて折り返すので自動サイズにする
        for (int i = 0; i < table.RowCount; i++)
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize, UiLayout.ControlHeight));

        for (int c = 0; c < headers.Length; c++)
            table.Controls.Add(CellText(headers[c], HorizontalAlignment.Center, wrap: true,
                theme.Header, theme.HeaderText), c, 0);

        // Starts at -1 so the first named group becomes 0 and gets theme.Surface.
        var gi = -1;

        for (int i = 0; i < rows.Length; i++)
        {
            FormatRow r = rows[i];
            var row = 1 + i;

            // Reads gi when called, so rows without a group name share the colour of the current
            // group: groups 0, 1, 2, 3 get Surface, AltRow, Surface, AltRow. If the first row had
            // no group name, gi would be -1 and -1 % 2 is -1, which gives AltRow.
            Color GroupBack() => gi % 2 == 0 ? theme.Surface : theme.AltRow;

            if (r.Group.Length > 0)
            {
                gi++;
                // 検索グループが空白の続く行へ、グループ列のセルをまたがらせる
                var span = 1;
                while (i + span < rows.Length && rows[i + span].Group.Length == 0) span++;
                TextBox g = CellText(r.Group, HorizontalAlignment.Left, wrap: true,
                    GroupBack(), theme.Text);
                table.Controls.Add(g, 0, row);
                table.SetRowSpan(g, span);
            }

            // The other three cells use the same band colour as the group cell, so a whole group
            // reads as one block.
            Color back = GroupBack();
            table.Controls.Add(CellText(r.Format, HorizontalAlignment.Left, wrap: true,
                back, theme.Text), 1, row);
            table.Controls.Add(CellText(r.Extensions, HorizontalAlignment.Left, wrap: true,
                back, theme.Text), 2, row);
            table.Controls.Add(CellText(r.Note, HorizontalAlignment.Left, wrap: true,
                back, theme.Text), 3, row);
        }

        return table;
    }
}
