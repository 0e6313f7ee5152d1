namespace Sylavo.Core.Models;

/// <summary>
/// 文書検索モードの 1 件。<see cref="SearchHitBase"/> を継承する。
/// 同一実装クラス間でのみ等価比較する（レコードのクラス階層制約）。
/// </summary>
public record DocSearchResult(
    string FilePath,
    string Location,
    int LineNumber,
    int Column,
    int MatchLength,
    string LineText,
    bool IsShape = false,
    int Order = 0,
    string WebUrl = "",
    bool IsComment = false,
    int CommentIndex = -1,
    DocPartKind Part = DocPartKind.Body,
    int PartIndex = -1,
    int TableRow = 0,
    int TableColumn = 0,
    DocAnchorUnit AnchorUnit = DocAnchorUnit.None,
    int MathIndex = -1,
    int MathOffset = 0,
    bool IsSmartArt = false,
    bool IsChart = false,
    ChartElement ChartElement = ChartElement.None,
    int ChartSeriesIndex = -1,
    int ChartPointIndex = -1,
    bool IsParagraphSideText = false,
    string BookmarkName = "",
    WordRevisionKind RevisionKind = WordRevisionKind.None,
    bool IsHidden = false,
    bool IsRuby = false,
    IReadOnlyList<DocRubySpan>? RubySpans = null,
    bool IsAltText = false,
    string AltShapeName = "",
    bool IsFormControl = false,
    bool IsMathObject = false,
    bool IsLinkUrl = false,
    SearchContentKind ContentKind = SearchContentKind.BodyText,
    bool OnHiddenSlide = false,
    bool InHiddenShape = false,
    int ImageShapeId = 0,
    int ImageNo = 0,
    Sylavo.Core.Ocr.OcrLine? ImageLine = null) : SearchHitBase(FilePath)
{
    /// <summary>
    /// 画面用の位置ラベル。<see cref="Order"/> を <see cref="AnchorUnit"/> に応じて整形し、
    /// 非表示スライド上のヒットかどうか（<see cref="OnHiddenSlide"/>）も反映する。
    /// 参照のたびに整形し直すので、整形済みの文字列は保持しない。
    /// </summary>
    public string AnchorDisplay => DocAnchorLabel.Format(AnchorUnit, Order, OnHiddenSlide);

    /// <summary>
    /// カテゴリ列の表示欄（空または「(」で始まる位置には本文ラベルを前置し、それ以外は値だけ）。
    /// 言語リソースを参照するので、検索実行後に言語を切り替えても即座に適用される。
    /// カテゴリの値（<see cref="Location"/>）自体は変えない。
    /// </summary>
    public string CategoryDisplay => Location.Length != 0 && Location[0] != '(' ? Location : LocaleManager.Get("LocBody") + Location;
}
