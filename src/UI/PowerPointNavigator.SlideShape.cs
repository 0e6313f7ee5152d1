/*
 * Selects a match on one slide of the open presentation, trying the match's truncated line text
 * before the raw needle.
 */
using System;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI
{
    /// <summary>
    /// Seitenbasierte Navigation und Match-Markierung fuer das geoeffnete
    /// PowerPoint.
    /// </summary>
    internal static partial class PowerPointNavigator
    {
        private static bool TrySelectShapeOnSlide(dynamic pres, int slideNumber, MatchSpot spot, string needle)
        {
            try
            {
                int count = pres.Slides.Count;
                // Slide numbers are 1-based; out-of-range ones return false instead of indexing.
                if (slideNumber < 1 || slideNumber > count) return false;
                dynamic slide = pres.Slides[slideNumber];

                string label = Truncate(spot.LineText);
                // An empty label or one equal to the needle skips this pass, avoiding a duplicate
                // search.
                if (label.Length > 0 && label != needle
                    && TrySelectInShapes(slide.Shapes, spot, label))
                    return true;

                return TrySelectInShapes(slide.Shapes, spot, needle);
            }
            catch (Exception ex)
            {
                // Errors are logged, then reported as false.
                AppLog.Debug("PowerPointNavigator.TrySelectShapeOnSlide", ex);
            }
            return false;
        }
    }
}
