/*
 * Holds the seven format strings and labels that AllTabComposer uses, either as a fixed Japanese
 * set or read from the current locale. The Japanese set puts each value at placeholder {0}.
 */
namespace Sylavo.Core;

// 全タブの行に入る表示文字列の書式と見出し。
public sealed record AllTabWords(
    string SheetFormat, string CellFormat, string LineFormat, string ColumnFormat,
    string TypeFormat, string FormattedLabel, string RawLabel)
{
    public static readonly AllTabWords Japanese = new(
        "{0}シート", "{0}セル", "行{0}", "列{0}", "{0}型", "(書式あり)", "(書式なし)");

    // 現在の表示言語から読む。
    public static AllTabWords FromLocale() => new(
        LocaleManager.Get("AllSheetFmt"),
        LocaleManager.Get("AllCellFmt"),
        LocaleManager.Get("AllLineFmt"),
        LocaleManager.Get("AllColumnFmt"),
        LocaleManager.Get("AllTypeFmt"),
        LocaleManager.Get("AllFormattedLabel"),
        LocaleManager.Get("AllRawLabel"));
}
