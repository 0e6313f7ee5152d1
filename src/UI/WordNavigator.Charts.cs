/*
 * Opens a document through Word COM and selects its Nth chart, counting inline shapes and then
 * floating shapes in one running sequence; failures while selecting are only logged.
 */
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>图表跳转 — Word COM 跳转实现。</summary>
internal static partial class WordNavigator
{
    /// <summary>在 Word 中打开文件，并选中第 <paramref name="chartNo"/> 个图表（1 基）。编号只计 <c>HasChart</c> 的形状，先数 InlineShapes，再数 Shapes。没有该编号时选中第一个图表，然后把 Word 窗口提到前台。取不到 Word 或打不开文件时返回 <see cref="JumpOutcome.NotOpened"/>。</summary>
    private static JumpOutcome TryOpenAtChart(string filePath, int chartNo)
    {
        var wordType = OfficeProgId.TypeFor("Word.Application");
        if (wordType == null) return JumpOutcome.NotOpened;
        try
        {
            var opened = EnsureOpen(wordType, filePath);
            // Anything that doesn't deconstruct into a Word instance and a document counts as not
            // opened.
            if (opened is not (var word, var doc)) return JumpOutcome.NotOpened;
            // 按 HasChart 的形状给图编号。
            try
            {
                var target = 0;
                dynamic? chart = null;
                dynamic? bodyChart = null;
                // Numbering carries across both collections, so with two inline charts, chartNo 3
                // is the first floating chart.
                foreach (dynamic shapes in new object[] { doc.InlineShapes, doc.Shapes })
                {
                    foreach (dynamic s in (System.Collections.IEnumerable)shapes)
                    {
                        var isChart = false;
                        // A shape whose HasChart can't be read is skipped and not counted.
                        try { isChart = (int)s.HasChart != 0; } catch (Exception ex) { AppLog.Debug("WordNavigator/HasChart", ex); }
                        if (!isChart) continue;
                        target++;
                        // Keeps the first chart as a fallback, so chartNo 0 or past the last chart
                        // selects it.
                        chart ??= s;
                        if (target == chartNo) { bodyChart = s; break; }
                    }
                    if (bodyChart != null) break;
                }
                if (bodyChart != null) chart = bodyChart;
                if (chart != null) chart.Select();  // 形状变了 — 选不上就只激活窗口
            }
            catch (Exception ex) { AppLog.Debug("WordNavigator.OpenAtChart", ex); }
            // Reached even when selection failed, so the outcome still reports success.
            BringToFront(word);
            return new JumpOutcome(true, AppSettingRequest.None);
        }
        catch (Exception ex) { return FailureOutcome(ex, nameof(WordNavigator) + "." + nameof(TryOpenAtChart)); }
    }
}
