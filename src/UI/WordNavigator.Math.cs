/*
 * Selects an equation in a Word document for a MatchSpot, trying three ways in turn: by its stored
 * index, then by the one equation whose text contains the matched text, then the whole indexed
 * equation. Every failure is logged with AppLog.Debug and ends in false rather than an exception.
 */
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI
{
    /// <summary>
    /// Word 專用工具：將「畫面顯示用的定位」(<see cref="MatchSpot"/>)
    /// 轉換成實際在 Word 文件上跳轉 / 選取的動作。
    /// </summary>
    internal static partial class WordNavigator
    {
        /// <summary>
        /// 嘗試在 <c>doc.OMaths</c> 集合中，選取由 <see cref="MatchSpot"/> 指定的運算式範圍並跳轉過去。
        ///
        /// <para>匹配優先序（越前面越精準）：</para>
        /// <list type="number">
        ///   <item>若 <see cref="MatchSpot.MathIndex"/> 為有效 0-based 索引 → 直接以索引取 OMaths 成員（<b>最精準</b>）。</item>
        ///   <item>否則退回「OMath.Range.Text.Contains(MatchedText)」，僅在唯一命中時採用。</item>
        ///   <item>再否則退回把索引指向的公式整段選取。</item>
        /// </list>
        /// 成功返回 <c>true</c>，失敗返回 <c>false</c>。
        /// </summary>
        private static bool TrySelectInMath(dynamic doc, MatchSpot spot)
        {
            string target = spot.MatchedText;
            try
            {
                dynamic maths = doc.OMaths;
                int count = (int)maths.Count;
                // With no equations there is nothing to select, so the method stops here.
                if (count <= 0) return false;

                // 0. 優先精準比對：若 MathIndex 剛好落在合法範圍內，先直接把那個公式選進來。
                //    例如有三個「a+b」時，MathIndex 指向第二個公式。
                dynamic? byIndex = null;
                // MathIndex is 0-based, so with three equations only 0 to 2 pass; MathIndex 3
                // leaves byIndex null, which skips both this step and the final fallback.
                if (spot.MathIndex >= 0 && spot.MathIndex < count)
                {
                    try
                    {
                        byIndex = maths[spot.MathIndex + 1]; // Word 集合索引從 1 開始
                    }
                    catch (Exception exByIndex)
                    {
                        AppLog.Debug("WordNavigator.TrySelectInMath/Item", exByIndex);
                    }
                }
                // If the precise selection inside the indexed equation fails, the text search
                // still runs.
                if (byIndex != null && TrySelectInMathRange(doc, byIndex, spot, target))
                {
                    return true;
                }

                // 1. 文字吻合偵測：逐一比對 OMath.Range.Text。
                if (target.Length > 0)
                {
                    dynamic? bestMatch = null;
                    int hits = 0;
                    // The loop stops at the second hit, because two matches already make the text
                    // ambiguous and the rest need not be read.
                    for (int i = 1; i <= count && hits < 2; i++)
                    {
                        dynamic oMath = maths[i];
                        string txt;
                        try { txt = (string)oMath.Range.Text; }
                        catch (Exception exRangeText) { AppLog.Debug("WordNavigator.TrySelectInMath/RangeText", exRangeText); continue; }
                        if (txt.Contains(target, StringComparison.Ordinal))
                        {
                            bestMatch = oMath;
                            hits++;
                        }
                    }
                    // 若找到唯一符合 Text 的 OMath 集合成員，則選取它
                    bool uniqueMatch = hits == 1;
                    // Zero or two hits both reject the text match.
                    if (uniqueMatch && bestMatch != null && TrySelectInMathRange(doc, bestMatch, spot, target))
                    {
                        return true;
                    }
                }

                // 2. 都沒有命中：退回把索引指向的公式整段選取。
                if (byIndex != null)
                {
                    // This selects the whole equation range without locating the target text
                    // inside it, yet still reports success.
                    try { byIndex.Range.Select(); return true; }
                    catch (Exception exSelectWhole) { AppLog.Debug("WordNavigator.TrySelectInMath/SelectWhole", exSelectWhole); }
                }
            }
            catch (Exception exOuter)
            {
                // Catches failures reading OMaths or Count too, so callers only see false.
                AppLog.Debug("WordNavigator.TrySelectInMath", exOuter);
            }
            return false;
        }
    }
}
