using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// Which SmartArt node (1-based, as AllNodes.Item takes it) and which characters in it a hit
/// points at; shared by the Word and PowerPoint jumps.
/// </summary>
internal readonly record struct SmartArtNodePlan(int NodeIndex, int Start, int Length)
{
    public bool HasNode => NodeIndex > 0;
    public bool HasCharacters => HasNode && Start > 0 && Length > 0;
}

internal static class SmartArtNodeJump
{
    /// <summary>
    /// texts are the node texts in AllNodes order (null where unreadable). The spot's own node is
    /// used when it exists; otherwise the first node holding the matched text.
    /// </summary>
    public static SmartArtNodePlan Plan(IReadOnlyList<string?> texts, MatchSpot spot)
    {
        if (!spot.HasSmartArtNode) return default;

        int node = spot.SmartArtNode;
        if (node >= texts.Count)
        {
            node = -1;
            string matched = spot.MatchedText ?? string.Empty;
            for (int i = 0; i < texts.Count && matched.Length > 0; i++)
            {
                if (texts[i]?.Contains(matched, StringComparison.Ordinal) == true) { node = i; break; }
            }
            if (node < 0) return default;
        }

        string? text = texts[node];
        int offset = spot.OffsetIn(text);
        if (offset < 0 && !string.IsNullOrEmpty(text) && spot.MatchedText.Length > 0)
            offset = text!.IndexOf(spot.MatchedText, StringComparison.Ordinal);
        if (offset < 0 || string.IsNullOrEmpty(text))
            return new SmartArtNodePlan(node + 1, 0, 0);

        int length = Math.Min(spot.HasPosition ? spot.MatchLength : spot.MatchedText.Length, text!.Length - offset);
        return new SmartArtNodePlan(node + 1, offset + 1, length);
    }
}
