namespace Sylavo.Core;

/// <summary>
/// Google Sheets / Docs / Slides の編集画面URLを組み立てる。
/// </summary>
internal static class GoogleUrls
{
    private const string Base = "https://docs.google.com";

    /// <summary>Google Sheets: 指定セルにジャンプする編集画面URL。</summary>
    public static string SheetCell(string docId, int gid, string a1)
        => $"{Base}/spreadsheets/d/{E(docId)}/edit#gid={gid}&range={E(a1)}";

    /// <summary>Google Sheets: シートを開いた状態の編集画面URL。</summary>
    public static string Sheet(string docId, int gid)
        => $"{Base}/spreadsheets/d/{E(docId)}/edit#gid={gid}";

    /// <summary>Google Sheets: ブックの編集画面URL。</summary>
    public static string Spreadsheet(string docId)
        => "https://docs.google.com/spreadsheets/d/" + E(docId) + "/edit";

    /// <summary>Google Docs: ドキュメントの編集画面URL。</summary>
    public static string Document(string docId)
        => "https://docs.google.com/document/d/" + E(docId) + "/edit";

    /// <summary>Google Docs: 特定タブの編集画面URL。tabId は "t.XXXX" 形式（先頭の "t." は付与済みの場合を許容）。</summary>
    public static string DocumentTab(string docId, string tabId)
    {
        // The tab prefix is added only when missing, so "abc" and "t.abc" give the same URL.
        string t = tabId.StartsWith("t.", StringComparison.Ordinal) ? tabId : "t." + tabId;
        return $"{Base}/document/d/{E(docId)}/edit?tab={E(t)}";
    }

    /// <summary>Google Slides: スライドの編集画面URL（objectId はスライドの pageObjectId）。</summary>
    public static string Slide(string docId, string objectId)
        => $"{Base}/presentation/d/{E(docId)}/edit#slide=id.{E(objectId)}";

    /// <summary>
    /// Every id and range is percent-escaped so characters like "!" or ":" in an A1 range cannot
    /// break the URL.
    /// </summary>
    private static string E(string value) => Uri.EscapeDataString(value);
}
