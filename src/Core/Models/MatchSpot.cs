using System.Collections.Generic;

namespace Sylavo.Core.Models;

/// <summary>
/// Where a match was found: the line's text, the (1-based) position of the
/// matched text within it, and coordinates for each kind of inline object a
/// containing document can hold -- a table cell, an equation, a chart, a
/// diagram node.  Each coordinate has a value that means "not in one";
/// <see cref="HasTableCell" /> and its siblings are the readable way to ask.
/// </summary>
/// <remarks>
/// The chart and SmartArt fields default to "none" rather than zero, because
/// zero is a value they genuinely take: there is a series 0, a point 0 and a
/// diagram node 0.
///
/// <para>
/// <paramref name="BookmarkName" /> is "" rather than "no bookmark".  Likewise
/// <paramref name="RevisionKind" /> is <see cref="WordRevisionKind.None" />
/// when the run is no revision.  <see cref="HasBookmarkName" /> and
/// <see cref="HasRevision" /> say what the fields mean.
/// </para>
/// <para>
/// <paramref name="RubySpans" /> is the ruby annotation of <paramref
/// name="LineText" />; null or empty when the paragraph has none.
/// </para>
/// <para>
/// <paramref name="IsAltText" /> says the match sits in a shape's alternative
/// text rather than being shape text itself; <paramref name="AltShapeName" />
/// is that shape's object name, "" when it has none.
/// </para>
/// </remarks>
public readonly record struct MatchSpot(
    string LineText,
    int Column,
    int MatchLength,
    int TableRow = MatchSpot.NoTableCell,
    int TableColumn = MatchSpot.NoTableCell,
    int MathIndex = -1,
    int MathOffset = 0,
    int ParagraphNumber = MatchSpot.NoParagraph,
    int SmartArtNode = MatchSpot.NoSmartArtNode,
    ChartElement ChartElement = ChartElement.None,
    int ChartSeriesIndex = MatchSpot.NoChartSeries,
    int ChartPointIndex = MatchSpot.NoChartPoint,
    bool IsParagraphSideText = false,
    string BookmarkName = "",
    WordRevisionKind RevisionKind = WordRevisionKind.None,
    bool IsHidden = false,
    bool IsRuby = false,
    IReadOnlyList<DocRubySpan>? RubySpans = null,
    bool IsAltText = false,
    string AltShapeName = "")
{
    public const int NoChartSeries = -1;
    public const int NoChartPoint = -1;

    public const int NoSmartArtNode = -1;
    public const int FirstSmartArtNode = 0;

    /// <summary>
    /// Table coordinates are 1-based, so zero serves as the "not in a table" value.
    /// </summary>
    public const int NoTableCell = 0;
    public const int NoParagraph = 0;
    public const int NoOccurrence = 0;

    /// <summary>
    /// Alt-text flag alone is not enough: an empty line has nothing to show.
    /// </summary>
    public bool HasAltText => IsAltText && LineText.Length > 0;

    public bool HasRubySpans => RubySpans is { Count: > 0 };

    /// <summary>
    /// True when <see cref="BookmarkName" /> is a real name -- non-blank.  An
    /// all-blank name is as good as none.
    /// </summary>
    public bool HasBookmarkName => !string.IsNullOrWhiteSpace(BookmarkName);

    /// <summary>True when the run is a deletion or an insertion.</summary>
    public bool HasRevision => RevisionKind != WordRevisionKind.None;

    public bool HasChart => ChartElement != ChartElement.None;

    /// <summary>
    /// SmartArt node 0 is a real node, so only the -1 sentinel means none.
    /// </summary>
    public bool HasSmartArtNode => SmartArtNode >= 0;

    // A table cell is a row AND a column: either alone means nothing.
    public bool HasTableCell => TableRow > 0 && TableColumn > 0;

    public bool HasMath => MathIndex > -1;

    /// <summary>
    /// True when <see cref="Column" /> and <see cref="MatchLength" /> describe
    /// actual text in <see cref="LineText" />.
    /// </summary>
    public bool HasPosition
        => Column >= 1 && MatchLength > 0
        && Column - 1 + MatchLength <= LineText.Length;

    /// <summary>
    /// The matched text itself.  Equals <see cref="LineText" /> when the spot
    /// has no recorded position: there is nothing narrower to point at.
    /// </summary>
    public string MatchedText
        => HasPosition ? LineText.Substring(Column - 1, MatchLength) : LineText;

    /// <summary>
    /// Which occurrence of <see cref="MatchedText" />, in reading order, this
    /// is within <see cref="LineText" /> (1, 2, ...) -- 0 when the spot has no
    /// position to count up to.  Lets a caller highlight the same occurrence
    /// in a copy of the line elsewhere.
    /// </summary>
    public int OccurrenceInLine
    {
        get
        {
            // Without a valid position there is no target column to count up to.
            if (!HasPosition) return NoOccurrence;

            string needle = MatchedText;
            int target = Column - 1;
            int count = 0;
            int from = 0;

            while (from <= target)
            {
                // Ordinal search, so the count matches character for character regardless of
                // culture; a match found past the target column means the target is not one of the
                // counted occurrences.
                int index = LineText.IndexOf(needle, from, StringComparison.Ordinal);
                if (index < 0 || index > target) break;
                count++;
                if (index == target) return count;
                // Skipping past the whole needle counts non-overlapping occurrences: in "aaaa"
                // with needle "aa", a match at column 2 (offset 1) is never reached and yields 0.
                from = index + needle.Length;
            }

            // Reached when the matched text at Column is only found through an overlapping start,
            // so no reading-order count lands on it.
            return NoOccurrence;
        }
    }

    /// <summary>
    /// The offset at which this match sits within <paramref
    /// name="containerText" /> -- which carries the same <see
    /// cref="LineText" />, spliced into other inline content -- or -1 when no
    /// such offset is determined.
    /// </summary>
    public int OffsetIn(string? containerText)
    {
        if (!HasPosition || string.IsNullOrEmpty(containerText)) return -1;

        int at = Locate(containerText, LineText, Column - 1);
        if (at >= 0) return at;

        // A container may hold the line without its surrounding spacing:
        // retry with the trimmed text, shifting the column by the leading
        // indent.
        string trimmed = LineText.Trim();
        // Nothing to retry when trimming removes everything or changes nothing; the second search
        // would repeat the first.
        if (trimmed.Length == 0 || trimmed.Length == LineText.Length) return -1;

        // With LineText "  foo bar" and Column 7 ("bar"), indent is 2 and column0 becomes 4, the
        // offset of "bar" within "foo bar".
        int indent = LineText.Length - LineText.TrimStart().Length;
        int column0 = (Column - 1) - indent;
        // A negative column0 means the match starts inside the leading spacing that the trimmed
        // text dropped, so it cannot be located.
        return column0 >= 0 ? Locate(containerText, trimmed, column0) : -1;
    }

    /// <summary>
    /// The offset of <paramref name="line" />'s matched run within <paramref
    /// name="containerText" />, given it sits at <paramref name="column0" />,
    /// or -1.  Refuses unless the text there really is the matched text.
    /// </summary>
    private int Locate(string? containerText, string line, int column0)
    {
        if (line.Length == 0) return -1;

        // Only the first occurrence of the line in the container is tried; a later copy of the
        // same line is never considered.
        int start = containerText!.IndexOf(line, StringComparison.Ordinal);
        if (start < 0) return -1;

        int offset = start + column0;
        if (offset < 0 || offset + MatchLength > containerText.Length) return -1;

        // The final comparison guards against a container whose text at the computed offset
        // differs from the match, returning -1 rather than a wrong offset.
        return string.CompareOrdinal(containerText, offset, MatchedText, 0, MatchLength) == 0
            ? offset
            : -1;
    }
}
