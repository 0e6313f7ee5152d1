/*
 * Searches the header or footer stories of every section of a Word document for an image matching
 * a shape name or id, and selects the first match. For each existing header/footer variant, inline
 * shapes and then floating shapes are described as candidates, and ImageShapePick chooses an
 * index. COM failures are logged, then skipped or replaced with an empty name and a zero id.
 */
using System;
using System.Collections.Generic;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// Word 編輯導航工具集（COM 操作）。
/// </summary>
internal static partial class WordNavigator
{
    private static bool TrySelectImageInHeadersFooters(
        dynamic doc,
        DocPartKind part,
        string shapeName,
        int shapeId)
    {
        // With an empty name and no positive id there is nothing to match against.
        if (shapeName.Length == 0 && shapeId <= 0) return false;

        foreach (dynamic section in doc.Sections)
        {
            dynamic container = part == DocPartKind.Header ? section.Headers : section.Footers;
            foreach (int kind in HeaderFooterKinds)
            {
                dynamic hf;
                try
                {
                    hf = container[kind];
                    // Missing variants, and variants that throw when read, are skipped so the
                    // search goes on.
                    if (!(bool)hf.Exists) continue;
                }
                catch (Exception ex) { AppLog.Debug("WordNavigator.OpenAtImage/HeaderFooter", ex); continue; }

                // Both lists are filled in the same order, so the index from Pick addresses the
                // shape in candidates.
                var candidates = new List<dynamic>();
                var metas = new List<ImageShapeCandidate>();

                foreach (dynamic inline in hf.Range.InlineShapes)
                {
                    var (name, id) = ((string, int))InlineDocPr(inline);
                    candidates.Add(inline);
                    metas.Add(new ImageShapeCandidate(name, id, true));
                }

                foreach (dynamic shp in hf.Shapes)
                {
                    candidates.Add(shp);
                    metas.Add(FloatingCandidate(shp));
                }

                int idx = ImageShapePick.Pick(metas, shapeName, shapeId, 0);
                // If selecting the picked shape fails, the search moves on to the next variant.
                if (idx != -1 && TrySelectWordShape(candidates[idx]))
                    return true;
            }
        }
        return false;
    }

    private static ImageShapeCandidate FloatingCandidate(dynamic shp)
    {
        string name = string.Empty;
        int id = 0;
        int type = 0;
        try { name = (string)shp.Name ?? string.Empty; }
        catch (Exception ex) { AppLog.Debug("WordNavigator/Name", ex); }
        try { id = (int)shp.ID; }
        catch (Exception ex) { AppLog.Debug("WordNavigator/ID", ex); }
        try { type = (int)shp.Type; }
        catch (Exception ex) { AppLog.Debug("WordNavigator/Type", ex); }
        // A failed Type read leaves 0, which matches neither picture type.
        return new ImageShapeCandidate(name, id, type == MsoLinkedPicture || type == MsoPicture);
    }

    private static (string Name, int Id) InlineDocPr(dynamic inlineShape)
    {
        try
        {
            // 透過 OOXML 抽出 docPr 的 name / id。
            var ooxmlBody = (string)inlineShape.Range.WordOpenXML;
            return WordDocPr.Parse(ooxmlBody);
        }
        catch (Exception ex)
        {
            AppLog.Debug("WordNavigator.InlineDocPr", ex);
            // An empty name and a zero id keep this inline shape in the list, so the indexes still
            // line up.
            return (string.Empty, 0);
        }
    }
}
