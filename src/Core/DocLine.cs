using Sylavo.Core.Models;

namespace Sylavo.Core;

/// <summary>
/// 1 行分の抽出結果。Excel セル・Word 段落・PowerPoint シェイプなど任意の 1 単位。
/// 全行を走査→キーワードを含む行だけフィルタ、が本アプリの基本動作。
/// </summary>
public readonly record struct DocLine(
    string Location,            // "シート1!A5" / "段落12" / "スライド3" などの人間可読な位置表記
    int    Order,               // ドキュメント内での通し順（ソートキー）
    string Text,
    bool   IsShape         = false, // Word/PowerPoint の図形由来の本文
    bool   IsComment       = false, // Word/PowerPoint/HWPX/Pages のコメント・注釈本文
    int    CommentIndex    = -1,    // 同一ドキュメント内のコメント番号
    DocPartKind Part       = DocPartKind.Body, // Word のヘッダー / フッター
    int    PartIndex       = -1,    // Header1 / Footer2 などの番号
    int    TableRow        = 0,     // 表セル由来の行番号。0 は非表セル
    int    TableColumn     = 0,     // 表セル由来の列番号。0 は非表セル
    DocAnchorUnit AnchorUnit = DocAnchorUnit.None, // ヒット付近で最初に通過した論理構造単位
    IReadOnlyList<DocMathSpan>? MathSpans = null, // 表示語 → 元の LaTeX 文字範囲
    bool IsSmartArt        = false, // PowerPoint SmartArt 本文
    bool CollapseMatches   = false, // MathJax の折りたたみ注釈。本文一致として折りたたみ開閉に使う
    bool IsChart           = false, // PowerPoint グラフの項目・系列・表示値
    ChartElement ChartElement = ChartElement.None, // 一致したグラフ要素
    int ChartSeriesIndex   = -1,    // 0 始まりの系列番号
    int ChartPointIndex    = -1,    // 0 始まりの項目番号
    bool IsParagraphSideText = false, // Word 段落記号・表セルマーク由来の本文
    string BookmarkName = "",      // Word の本文アンカー名。未設定は空文字列
    WordRevisionKind RevisionKind = WordRevisionKind.None, // Word 変更履歴の種類
    bool IsHidden = false,          // Word の非表示プロパティ付き本文
    bool IsRuby = false,            // Word のルビ本文（Ruby）
    IReadOnlyList<DocRubySpan>? RubySpans = null, // ルビ語 → 親字の文字範囲（HWPX / Pages）
    SearchContentKind? ContentKind = null, // 種別タグ移行で追加する保存済み値
    bool IsAltText = false,         // Word 図形 / PowerPoint 図形の代替テキスト本文
    string AltShapeName = "",       // 代替テキストに対応するオブジェクト名。未設定は空文字列
    bool OnHiddenSlide = false,      // 非表示スライドの本文
    bool InHiddenShape = false,      // 非表示図形の本文
    bool IsMathObject = false        // OMML 数式オブジェクト由来の本文
)
{
    /// <summary>種別。ContentKind が null なら分類規則で検出する</summary>
    public SearchContentKind Kind =>
        ContentKind ?? (IsComment                                        ? SearchContentKind.Comments
                      : IsRuby                                           ? SearchContentKind.Ruby
                      : IsHidden                                         ? SearchContentKind.HiddenText
                      : RevisionKind != WordRevisionKind.None            ? SearchContentKind.Revisions
                      : IsParagraphSideText                              ? SearchContentKind.ParagraphSideText
                      : IsSmartArt                                       ? SearchContentKind.SmartArt
                      : IsChart                                          ? SearchContentKind.ChartText
                      : IsShape                                          ? SearchContentKind.Shapes
                      : Part is DocPartKind.Header or DocPartKind.Footer ? SearchContentKind.HeaderFooter
                      : Part is DocPartKind.Footnote or DocPartKind.Endnote ? SearchContentKind.Footnotes
                      : Part == DocPartKind.Notes                        ? SearchContentKind.SpeakerNotes
                      : Part == DocPartKind.Property                     ? SearchContentKind.DocProperties
                      :                                                    SearchContentKind.BodyText);

    /// <summary>
    /// 結果グリッドのアンカー列に埋める表記。
    /// 単位込みの表示は <see cref="DocAnchorLabel.Format(DocAnchorUnit,int,bool)"/> へ 1 本化する。
    /// </summary>
    public string AnchorDisplay => DocAnchorLabel.Format(AnchorUnit, Order, OnHiddenSlide);
}
