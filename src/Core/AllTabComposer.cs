/*
 * Builds the place, category and content strings of one all-tab search row, with a separate helper
 * for each row kind (table, document, text, file name) that the caller picks. Format strings and
 * labels come from an AllTabWords instance, and parts inside one column are joined with "/".
 * IsSlashCell separately tells which columns of a kind have no value and get a slash drawn.
 */
namespace Sylavo.Core;

// 全タブ検索の1件を、場所・分類・内容の表示文字列へ組み立てる。
public static class AllTabComposer
{
    private const string Separator = "/";

    // 行の種類。
    public const int KindTable = 0;
    public const int KindDoc = 1;
    public const int KindText = 2;
    public const int KindName = 3;

    // ── 場所 ─────────────────────────────────

    // 表の場所＝「{sheet}シート」「{cell}セル」。値が無いものは飛ばす。
    public static string TablePlace(AllTabWords w, string sheet, string cell)
    {
        // With the Japanese words, sheet "Data" and cell "B2" give "Dataシート/B2セル". An empty sheet
        // gives just "B2セル", and when both are empty the result is an empty string.
        var parts = new List<string>(2);
        if (!string.IsNullOrEmpty(sheet)) parts.Add(string.Format(w.SheetFormat, sheet));
        if (!string.IsNullOrEmpty(cell)) parts.Add(string.Format(w.CellFormat, cell));
        return string.Join(Separator, parts);
    }

    // 文書の場所。
    public static string DocPlace(string anchorDisplay) => anchorDisplay ?? string.Empty;

    // テキストの場所＝「行{line}」「列{column}」。
    public static string TextPlace(AllTabWords w, int line, int column)
        => string.Format(w.LineFormat, line) + Separator + string.Format(w.ColumnFormat, column);

    // ── 分類 ───────────────────────────────

    // 表の分類＝「{category}/{type}型」。分類が無ければ型だけ。
    public static string TableCategory(AllTabWords w, string category, string typeLabel)
    {
        // Category "数値" with type label "int" gives "数値/int型". With no type label, the category
        // stands alone.
        string type = string.IsNullOrEmpty(typeLabel) ? string.Empty : string.Format(w.TypeFormat, typeLabel);
        if (string.IsNullOrEmpty(category)) return type;
        return type.Length == 0 ? category : category + Separator + type;
    }

    // 文書の分類。
    public static string DocCategory(string categoryDisplay) => categoryDisplay ?? string.Empty;

    // テキストは分類を持たない。
    public static string TextCategory() => string.Empty;

    // ── 内容 ─────────────────────────────

    // 表の内容＝「(書式なし){raw}」、書式ありの値があれば「/(書式あり){formatted}」を続ける。
    public static string TableContent(AllTabWords w, string formatted, string raw)
    {
        string rawValue = w.RawLabel + (raw ?? string.Empty);
        // A null raw value counts as empty, but only a null formatted value drops the second part.
        // An empty formatted value still appends the formatted label.
        return formatted == null ? rawValue : rawValue + Separator + w.FormattedLabel + formatted;
    }

    // 文書・テキストの内容。
    public static string PlainContent(string text) => text ?? string.Empty;

    // ── ファイル名 ─────────────────────────────

    // ファイル名検索の分類＝フォルダ／ファイル。
    public static string NameCategory(bool isDirectory, string folderLabel, string fileLabel)
        => isDirectory ? folderLabel : fileLabel;

    // 値を持たない列に斜線を引くか。
    public static bool IsSlashCell(int kind, bool isDirectory, int col, int extCol, int placeCol, int categoryCol, int contentCol)
        => kind switch
        {
            KindName => col == placeCol || col == contentCol || (isDirectory && col == extCol),
            KindText => col == categoryCol,
            _ => false,
        };
}
