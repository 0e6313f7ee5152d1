/*
 * Extracts level 1–3 headings from Markdown with Markdig and turns each heading's character offset
 * into a 1-based source line. Input size, heading count and title length are capped. The list
 * comes out in document order. BuildTree relies on that order to nest headings with a stack, and
 * CurrentIndex relies on it to binary-search by line.
 */
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Sylavo.Core;

/// <summary>
/// Markdown のアウトライン（見出し一覧）。
///
/// Markdig で見出しを抽出し、1 始まりの行番号とレベルを持つ一覧にする。
/// 一覧をレベルに従った木に組むことと、表示位置に対応する見出しを探すこともできる。
/// </summary>
public static class MarkdownOutline
{
    /// <summary>アウトラインに含める最大レベル（### まで）。</summary>
    public const int MaxLevel = 3;

    /// <summary>見出し数の上限。</summary>
    public const int MaxHeadings = 5000;

    /// <summary>1 見出しあたりの表示文字数の上限。超えた分は切る。</summary>
    public const int MaxTextLength = 200;

    /// <summary>
    /// Markdown から # ～ ### の見出しを抽出する。
    /// 空または大きすぎる入力では空の一覧を返す。
    /// </summary>
    public static global::System.Collections.Generic.IReadOnlyList<Heading> Extract(string? markdown)
    {
        var result = new global::System.Collections.Generic.List<Heading>();
        // Input over 1,000,000 characters returns the same empty list as empty input.
        if (string.IsNullOrEmpty(markdown) || markdown.Length > 1_000_000)
        {
            return result;
        }

        // Built on every call. UsePreciseSourceLocation makes Span.Start the character offset that
        // the line lookup below needs.
        var pipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .UsePreciseSourceLocation()     // 位置情報を正確に取る
            .DisableHtml()                  // HTML ブロックは解釈しない
            .Build();

        var document = Markdown.Parse(markdown, pipeline);

        var lineStarts = new global::System.Collections.Generic.List<int> { 0 };
        for (int i = 0; i < markdown.Length; i++)
            if (markdown[i] == '\n') lineStarts.Add(i + 1);

        foreach (var node in document.Descendants<HeadingBlock>())
        {
            // Skipped deeper headings do not count toward MaxHeadings.
            if (node.Level > MaxLevel) continue;    // # ～ ### のみ

            var titleBuilder = new global::System.Text.StringBuilder();
            AppendText(node.Inline, titleBuilder);

            var title = CollapseSpaces(titleBuilder.ToString());
            // A heading whose text collapses to nothing, such as "#   ", is dropped.
            if (title.Length == 0) continue;       // 空の見出しは載せない

            if (title.Length > MaxTextLength)
            {
                // A truncated title is 201 characters long: 200 kept plus the ellipsis.
                title = title.Substring(0, MaxTextLength) + "…";
            }

            // 文字位置から行番号（1 始まり）を求める。
            int lineIndex = lineStarts.BinarySearch(global::System.Math.Max(0, node.Span.Start));
            int line1 = (lineIndex >= 0 ? lineIndex : ~lineIndex - 1) + 1;

            result.Add(new Heading(node.Level, title, line1));
            if (result.Count >= MaxHeadings) break;
        }

        return result;
    }

    /// <summary>インライン要素から見出しの文字列を集める（リテラル・コード・改行・実体参照。入れ子は再帰）。</summary>
    private static void AppendText(Inline? inline, global::System.Text.StringBuilder sb)
    {
        // Walks the sibling chain and recurses into containers such as emphasis and links. Inline
        // types not matched below contribute no text.
        for (var cur = inline; cur is not null; cur = cur.NextSibling)
        {
            switch (cur)
            {
                case LiteralInline literal:
                    sb.Append(literal.Content.ToString());
                    break;
                case CodeInline code:
                    sb.Append(code.Content);
                    break;
                case LineBreakInline:
                    sb.Append(' ');
                    break;
                case HtmlEntityInline entity:
                    sb.Append(entity.Transcoded.ToString());
                    break;
                case ContainerInline container: // Emphasis / Link 等
                    AppendText(container.FirstChild, sb);
                    break;
            }
        }
    }

    /// <summary>見出し名用の空白正規化（連続空白・制御文字を 1 個の空白に、前後の空白は取る）。</summary>
    private static string CollapseSpaces(string s)
    {
        var sb = new global::System.Text.StringBuilder(s.Length);
        bool pendingSpace = false;
        foreach (var c in s)
        {
            // Example: "  a \n b  " becomes "a b". Trailing whitespace never appears, because a
            // pending space is only written before the next visible character.
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                if (sb.Length > 0) pendingSpace = true; // 先頭には空白を付けない
                continue;
            }
            if (pendingSpace) sb.Append(' ');
            pendingSpace = false;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 見出し列をレベルに従って木に組む。
    /// 自分より浅いレベルの直近の見出しが親になる。
    /// </summary>
    public static global::System.Collections.Generic.IReadOnlyList<Node> BuildTree(
        global::System.Collections.Generic.IReadOnlyList<Heading> headings)
    {
        // Example for levels 1,2,3,2,1: the third heading nests under the second, the fourth pops
        // back to the first as parent, and the fifth becomes a root. A skipped level (1 then 3)
        // attaches the 3 directly under the 1.
        var roots = new global::System.Collections.Generic.List<Node>();
        var stack = new global::System.Collections.Generic.List<Node>();
        for (int i = 0; i < headings.Count; i++)
        {
            var node = new Node(i, headings[i]);
            // 自分と同じか深いレベルの見出しはスタックから外す。
            while (stack.Count > 0 && stack[^1].Heading.Level >= node.Heading.Level)
                stack.RemoveAt(stack.Count - 1);
            var parent = stack.Count == 0 ? null : stack[^1];
            (parent is null ? roots : parent.Children).Add(node);
            stack.Add(node);
        }
        return roots;
    }

    /// <summary>topLine1（表示先頭の行・1 始まり）以前で最後の見出しの番号。無ければ -1。</summary>
    public static int CurrentIndex(
        global::System.Collections.Generic.IReadOnlyList<Heading> headings, int topLine1)
    {
        // Requires headings sorted by Line1, as Extract produces them. Example: lines [3, 10, 20]
        // with topLine1 15 give 1, and topLine1 2 gives -1. An empty list also gives -1.
        int lo = 0, hi = headings.Count - 1, found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (headings[mid].Line1 <= topLine1) { found = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return found;
    }

    /// <summary>見出し 1 件。Line1 は行番号（1 始まり）。</summary>
    public sealed record Heading(int Level, string Text, int Line1);

    /// <summary>木の節。Index は元の見出し一覧での番号。</summary>
    public sealed class Node
    {
        public Node(int index, Heading heading)
        {
            Index = index;

            Heading = heading;
        }

        public int Index
        { get; }

        public Heading Heading
        { get; }

        /// <summary>
        /// Filled by BuildTree in document order.
        /// </summary>
        public global::System.Collections.Generic.List<Node> Children
        { get; } = new();
    }
}
