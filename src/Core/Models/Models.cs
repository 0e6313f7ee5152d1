/*
 * Plain data classes with settable properties and default values: settings, cached and compared
 * files, revisions, links, match locations and page marks, and ranked matcher rows. String
 * properties start as "" and object or list properties start as new instances, so a fresh object
 * has no nulls in them. AppJson.Pretty holds shared System.Text.Json options that write indented
 * JSON and keep property names exactly as declared.
 */
using System.Text.Json;

namespace Sylavo.Core.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Every setting has an initializer, so a new AppSettings already holds usable defaults, and
    /// bool settings without one start as false.
    /// </summary>
    public int DiffCount { get; set; } = 1;
    public int MaxChunkSize { get; set; } = 30;
    public int MinLength { get; set; } = 3;
    public int AutoHighlightMinLength { get; set; } = 6;
    public double FuzzyThreshold { get; set; } = 0.82;
    public bool IgnoreCase { get; set; }
    public bool IgnoreNumbers { get; set; }
    public bool SkipTableOfContents { get; set; } = true;
    public int SkipBeginningParagraphs { get; set; }
    public bool AutoHighlightLog { get; set; }
    public bool OpenInGoogleDocs { get; set; }
}

public sealed class CacheFileInfo
{
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string Source { get; set; } = "";
    public string CachedAt { get; set; } = "";
    public int CharCount { get; set; }
}

public sealed class CompareFile
{
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string FilePath { get; set; } = "";
    public bool IsPreprocessed { get; set; }
    public string Content { get; set; } = "";
}

public sealed class RevisionInfo
{
    public string Author { get; set; } = "";
    public string Date { get; set; } = "";
    public string Text { get; set; } = "";
    public string Type { get; set; } = "";
}

public sealed class PdfLink
{
    public string Text { get; set; } = "";
    public string Href { get; set; } = "";
}

public sealed class MatchSpot
{
    public int ChunkIndex { get; set; }
    public string Seed { get; set; } = "";
    public string MatchedText { get; set; } = "";
    public int ParagraphNumber { get; set; }
    public int CharOffset { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add revisions without checking for null.
    /// </summary>
    public List<RevisionInfo> Revisions { get; set; } = [];
}

public sealed class PageMark
{
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>
    /// Starts as a new MatchSpot, so a PageMark never begins with a null Spot.
    /// </summary>
    public MatchSpot Spot { get; set; } = new();
}

public sealed class ProvisoSettings
{
    public bool Enabled { get; set; }
    public string ClosingToken { get; set; } = ")";
    public string CounterpartQuery { get; set; } = "";
}

public sealed class SupplementarySource
{
    public string Path { get; set; } = "";

    /// <summary>
    /// An empty Path displays as a fixed placeholder label instead of an empty string.
    /// </summary>
    public override string ToString() =>
        Path.Length == 0 ? "（ファイル未指定）" : Path;
}

public sealed class MatcherRow
{
    public int Rank { get; set; }
    public int ResultIndex { get; set; }
    public int Score { get; set; }
    public string MatchedCode { get; set; } = "";
    public string MatchedTitle { get; set; } = "";
    public string MatchedText { get; set; } = "";
}

public static class AppJson
{
    /// <summary>
    /// A null PropertyNamingPolicy leaves C# property names unchanged in the JSON, so DiffCount is
    /// written as "DiffCount", not camel-cased.
    /// </summary>
    public static readonly JsonSerializerOptions Pretty = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };
}
