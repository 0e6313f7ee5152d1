/*
 * Selects the text of a finding in a Word document and reports which display setting, if any, must
 * change before it can be seen. The needed setting is worked out first, and then one selection
 * strategy is picked by priority: math, ruby, side text, revisions, and finally a chain of
 * attempts. If the chosen strategy fails, the cursor falls back to the finding's paragraph.
 */
namespace Sylavo.UI;

using Sylavo.Core.Models;

/// <summary>指摘にジャンプして本文を選択する</summary>
internal static partial class WordNavigator
{
    /// <summary>該当テキストを範囲選択し、必要な表示設定を返す</summary>
    private static AppSettingRequest SelectInText(
      dynamic app,
      dynamic doc,
      MatchSpot spot)
    {
      AppSettingRequest request = AppSettingRequest.None;
      string text = Truncate(spot.MatchedText);
      WordSideTextPlan sidePlan = WordSideTextJump.Plan(spot);

      // Hidden text is checked before revisions, so a hidden spot inside a revision asks only for
      // hidden text.
      if (spot.IsHidden &&
        !HiddenTextShown(doc))
        request = AppSettingRequest.WordHiddenText;
      else if (WordRevisionJump.NeedsAllMarkup(
        spot.RevisionKind) &&
        !AppSettingCheck.WordRevisionsOk(
          spot.RevisionKind,
          RevisionsMarkupOf(doc),
          RevisionsShownOf(doc)))
        request = AppSettingRequest.WordRevisions;

      // Hidden text cannot be selected while it is not shown, so this branch skips every search.
      if (request == AppSettingRequest.WordHiddenText)
        LandOnParagraph(doc, spot);
      else if (spot.HasMath)
      {
        if (!TrySelectInMath(doc, spot))
          LandOnParagraph(doc, spot);
      }
      else if (spot.IsRuby)
      { // 漢字だけの選択はふりがな解除に失敗するため本文ごと選ぶ
        if (!TrySelectRubyText(doc, spot))
          LandOnParagraph(doc, spot);
      }
      else if (!sidePlan.AllowBodyFind)
        SelectSideText(doc, spot, sidePlan);
      else if (request == AppSettingRequest.WordRevisions)
      {
        TrySelectInRevision(doc, spot);
        LandOnParagraph(doc, spot);
      }
      // スポットの解析済み箇所へ直接ジャンプし、外れたら文脈で探す
      else if (!(spot.IsHidden &&
          TrySelectHiddenText(app, doc, spot)) &&
        !TrySelectInRevision(doc, spot) &&
        !TrySelectAcrossRuby(doc, spot) &&
        !TrySelectInBody(doc, spot) &&
        !TrySelectInParagraph(doc, spot) &&
        !(text.Length > 0 &&
          FindInBody(app, text)))
      {
        // Reached only when every attempt fails; an empty truncated text also skips the body-wide
        // find.
        LandOnParagraph(doc, spot);
      }

      // None means the current view already shows the target.
      return request;
    }
}
