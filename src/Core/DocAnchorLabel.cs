/*
 * Builds a localized position label for a paragraph, slide or page number. When asked, it adds
 * ExcelSearcher's hidden mark to the label.
 */
using Sylavo.Core.Models;

namespace Sylavo.Core;

/// <summary>単位つきの位置表記（L10n.LocPara / L10n.LocPage / L10n.LocSlide）の組み立て</summary>
public static class DocAnchorLabel
{
    public static string Format(DocAnchorUnit unit, int order, bool hidden = false)
    {
        // Zero or a negative order gives an empty label. An unknown unit also gives an empty
        // label, and no hidden mark is added to it.
        if (order <= 0) return string.Empty;
        var label = unit switch
        {
            DocAnchorUnit.Paragraph => string.Format(LocaleManager.Get("LocPara"), order),
            DocAnchorUnit.Slide     => string.Format(LocaleManager.Get("LocSlide"), order),
            DocAnchorUnit.Page      => string.Format(LocaleManager.Get("LocPage"), order),
            _                       => string.Empty,
        };
        return hidden && label.Length > 0 ? ExcelSearcher.WithHiddenMark(label) : label;
    }
}
