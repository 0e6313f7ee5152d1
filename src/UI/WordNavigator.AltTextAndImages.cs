/*
 * Opens a Word document through late-bound COM and selects a matched shape or image, falling back
 * to a text or paragraph position when nothing can be selected. Each public entry point wraps a
 * private Try method in ComRelease.Run. The Try methods resolve the Word ProgID, get the
 * application and document pair from EnsureOpen, and try a selection whose exceptions are only
 * logged. They then fall back or bring Word to the front, and turn any outer exception into
 * FailureOutcome.
 */
namespace Sylavo.UI;

/// <summary>
/// Word文書を開き、ヒット箇所(図形・画像など)へジャンプする。
/// COMオブジェクトは dynamic の遅延バインディングで扱う(Word の相互運用アセンブリが無くても動く)。
/// </summary>
internal static partial class WordNavigator
{
    /// <summary>
    /// ヒットしたWord図形の位置で文書を開く。
    /// </summary>
    public static Sylavo.Core.Models.JumpOutcome OpenAtShape(string filePath, Sylavo.Core.Models.MatchSpot spot)
        => ComRelease.Run(() => TryOpenAtShape(filePath, spot));

    /// <summary>
    /// 代替テキストが行情報と一致する図形を選択状態で文書を開く。
    /// 図形が見付からなかったときはテキスト位置へのジャンプへ落とす。
    /// </summary>
    public static Sylavo.Core.Models.JumpOutcome OpenAtAltTextShape(string filePath, Sylavo.Core.Models.MatchSpot spot)
        => ComRelease.Run(() => TryOpenAtAltTextShape(filePath, spot));

    private static Sylavo.Core.Models.JumpOutcome TryOpenAtAltTextShape(string filePath, Sylavo.Core.Models.MatchSpot spot)
    {
        // A null type means the Word ProgID could not be resolved, so NotOpened is returned before
        // any document is touched.
        var wordType = OfficeProgId.TypeFor("Word.Application");
        if (wordType is null)
            return Sylavo.Core.Models.JumpOutcome.NotOpened;

        try
        {
            var open = EnsureOpen(wordType, filePath);
            if (open == null)
                return Sylavo.Core.Models.JumpOutcome.NotOpened;

            var (wordApp, doc) = open.Value;
            // handled records whether any selection succeeded; it alone decides between the
            // fallback and the success result.
            bool handled = false;

            try
            {
                // 図形名でのジャンプは行わない(任意文書では不合理)。代替テキストの一致だけで判定する。
                dynamic shape = PowerPointNavigator.FindAltTextShape(doc.Shapes, spot.AltShapeName, spot.LineText);
                // A null result means no floating shape's alternative text matched, and inline
                // shapes are tried next.
                if (shape != null)
                {
                    shape.Select();
                    handled = true;
                }

                if (!handled)
                {
                    // 行内の図形(InlineShapes)は Shapes に含まれないため、代替テキストとタイトルを
                    // 解析側と同じ形で連結して行情報と照合し、一致した図形を選択する。
                    foreach (var item in doc.InlineShapes)
                    {
                        // Empty defaults keep the comparison running when a property read throws;
                        // if Title throws, only altText is passed to JoinAltText with an empty
                        // title.
                        string altText = "";
                        string title = "";
                        try { altText = (string)item.AlternativeText ?? ""; } catch (Exception ex) { Sylavo.Core.AppLog.Debug("WordNavigator/AlternativeText", ex); }
                        try { title = (string)item.Title ?? ""; } catch (Exception ex) { Sylavo.Core.AppLog.Debug("WordNavigator/Title", ex); }

                        // The match is exact string equality against LineText, so any difference
                        // in joining or whitespace means no match.
                        if (Sylavo.Core.DocTextExtractor.JoinAltText(altText, title) == spot.LineText)
                        {
                            // The loop stops at the first inline shape that selects; if Select
                            // throws, the loop moves on to the next candidate.
                            try { item.Select(); handled = true; break; } catch (Exception ex) { Sylavo.Core.AppLog.Debug("WordNavigator.OpenAtAltTextShape/Inline", ex); }
                        }
                    }
                }
            }
            catch (Exception ex) { Sylavo.Core.AppLog.Debug("WordNavigator.OpenAtAltTextShape", ex); }

            // No selected shape leads to the text jump, which receives only the path and spot, not
            // this document object.
            if (!handled)
                return TryOpenAtText(filePath, spot);

            // Reached only after a shape was selected.
            BringToFront(wordApp);
            return new Sylavo.Core.Models.JumpOutcome(true, Sylavo.Core.Models.AppSettingRequest.None);
        }
        catch (Exception ex) { return FailureOutcome(ex, "WordNavigator.TryOpenAtAltTextShape"); }
    }

    /// <summary>
    /// 画像のヒット箇所へジャンプする(.docx/.doc)。
    /// 本文は段落内の画像を、ヘッダー/フッターはその中の画像を選択し、
    /// 特定できなかったときは段落へ移動する。
    /// </summary>
    public static Sylavo.Core.Models.JumpOutcome OpenAtImage(string filePath, Sylavo.Core.Models.MatchSpot spot,
        Sylavo.Core.Models.DocPartKind part, string shapeName, int shapeId, int imageNo)
        => ComRelease.Run(() => TryOpenAtImage(filePath, spot, part, shapeName, shapeId, imageNo));

    private static Sylavo.Core.Models.JumpOutcome TryOpenAtImage(string filePath, Sylavo.Core.Models.MatchSpot spot,
        Sylavo.Core.Models.DocPartKind part, string shapeName, int shapeId, int imageNo)
    {
        var wordType = OfficeProgId.TypeFor("Word.Application");
        if (wordType is null)
            return Sylavo.Core.Models.JumpOutcome.NotOpened;

        try
        {
            var open = EnsureOpen(wordType, filePath);
            if (open == null)
                return Sylavo.Core.Models.JumpOutcome.NotOpened;

            var (wordApp, doc) = open.Value;
            bool handled = false;

            try
            {
                // Only Body, Header and Footer attempt a selection; any other part kind leaves
                // handled false and lands on the paragraph.
                if (part == Sylavo.Core.Models.DocPartKind.Body)
                {
                    // Body images are located by paragraph number together with name, id and the
                    // image's ordinal imageNo.
                    handled = TrySelectImageInParagraph(doc, spot.ParagraphNumber, shapeName, shapeId, imageNo);
                }
                else if (part is Sylavo.Core.Models.DocPartKind.Header
                    or Sylavo.Core.Models.DocPartKind.Footer)
                {
                    // ヘッダー/フッターの図形を選択できるよう、印刷レイアウト表示へ切り替える
                    try { wordApp.ActiveWindow.View.Type = 3; } catch (Exception ex) { Sylavo.Core.AppLog.Debug("WordNavigator.OpenAtImage/ViewType", ex); }
                    // imageNo is not passed here; header and footer images are matched by name and
                    // id only.
                    handled = TrySelectImageInHeadersFooters(doc, part, shapeName, shapeId);
                }
            }
            catch (Exception ex) { Sylavo.Core.AppLog.Debug("WordNavigator.OpenAtImage", ex); }

            // This fallback runs on the document already open, and the method still reports
            // success afterwards.
            if (!handled)
                LandOnParagraph(doc, spot);

            BringToFront(wordApp);
            return new Sylavo.Core.Models.JumpOutcome(true, Sylavo.Core.Models.AppSettingRequest.None);
        }
        catch (Exception ex) { return FailureOutcome(ex, "WordNavigator.TryOpenAtImage"); }
    }
}
