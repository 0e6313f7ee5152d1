/*
 * Selects one image inside a Word paragraph: inline shapes of the paragraph and floating shapes
 * anchored in it are sorted by position, ImageShapePick.Pick chooses one by name, id and image
 * number, and TrySelectWordShape selects it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sylavo.UI;

internal static partial class WordNavigator
{
    private static bool TrySelectImageInParagraph(dynamic doc, int paragraphNumber, string shapeName, int shapeId, int imageNo)
    {
        const int wdInlineShapePicture = 3;
        const int wdInlineShapeLinkedPicture = 4;
        // Word paragraphs are numbered from 1, so out-of-range numbers return false before
        // indexing.
        if (paragraphNumber <= 0)
        {
            return false;
        }
        dynamic paragraphs = doc.Paragraphs;
        if (paragraphNumber > (int)paragraphs.Count)
        {
            return false;
        }
        dynamic paragraphRange = paragraphs[paragraphNumber].Range;
        int paragraphStart = (int)paragraphRange.Start;
        int paragraphEnd = (int)paragraphRange.End;
        List<(int range, dynamic shape, ImageShapeCandidate candidate)> candidates = [];
        dynamic inlineShapes = paragraphRange.InlineShapes;
        foreach (object shape in inlineShapes)
        {
            int type = 0;
            // An unreadable Type leaves 0, so the shape stays a candidate but is not flagged as a
            // picture.
            try { type = (int)((dynamic)shape).Type; }
            catch (Exception ex) { Sylavo.Core.AppLog.Debug("WordNavigator.OpenAtImage/InlineType", ex); }
            (string inlineName, int id) = InlineDocPr(shape);
            candidates.Add(((int)((dynamic)shape).Range.Start, shape, new ImageShapeCandidate(inlineName, id, type == wdInlineShapePicture || type == wdInlineShapeLinkedPicture)));
        }
        dynamic shapes = doc.Shapes;
        foreach (dynamic shape in shapes)
        {
            int anchor;
            try { anchor = (int)shape.Anchor.Start; }
            catch (Exception ex) { Sylavo.Core.AppLog.Debug("WordNavigator.OpenAtImage/Anchor", ex); continue; }
            // End is exclusive, so an anchor on the next paragraph's first character is excluded.
            if (anchor >= paragraphStart && anchor < paragraphEnd)
            {
                candidates.Add((anchor, shape, FloatingCandidate(shape)));
            }
        }
        // OrderBy is stable, so inline shapes precede floating ones at equal positions.
        List<(int range, dynamic shape, ImageShapeCandidate candidate)> ordered = [.. candidates.OrderBy(c => c.range)];
        int index = ImageShapePick.Pick([.. ordered.Select(c => c.candidate)], shapeName, shapeId, imageNo);
        // -1 means no match; the index refers to the sorted list.
        return index != -1 && TrySelectWordShape(ordered[index].shape);
    }
}
