/*
 * Turns Markdown text into one self-contained HTML page for a WebView preview, with a search hit
 * marked and scrolled to. BuildHtml parses once with Markdig, using precise source locations, raw
 * HTML disabled and GitHub-style heading ids. It strips links with disallowed schemes and tags
 * every block with its 1-based source line. It then picks the hit block and renders the tree, once
 * per anchor candidate, until the id shows up in the output. HtmlShell wraps the body in a page
 * with a CSP whose script nonce matches the one inline script, and styles built from the given
 * colours and font. That script marks the matched text or keeps a block outline, and exposes
 * window functions the host calls for scroll sync, selection mirroring and table column widths,
 * all keyed on data-src-line.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Extensions.CustomContainers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Renderers.Html.Inlines;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Sylavo.Core;

/// <summary>
/// Markdown → プレビュー用 HTML 文字列。WebView2 から独立した純粋ロジック。
/// ヒット箇所があればその「ブロック要素」に id=<see cref="HitId"/> を付け、埋め込み JS で：
///   1) タグを跨がない範囲なら matched（本文）を &lt;mark&gt; で強調し、
///      無理なら &lt;mark&gt; を諦めてブロック全体を枠で囲む（機能ごと諦めない）
///   2) その要素へ scrollIntoView する。
/// 見出しに同じ文言があっても行番号で正しい方を選ぶ。
/// </summary>
public static class MarkdownPreviewBuilder
{
    /// <summary>ヒット要素に付与する id。アプリ側〜JS〜CSS で共有する定数。</summary>
    public const string HitId = "crimdio-hit";

    /// <summary>プレビュー対象のソース長の上限（文字数）。</summary>
    public const int MaxSourceChars = 1_000_000;

    /// <summary>CSP の script-src nonce 用の乱数バイト数。</summary>
    private const int NonceBytes = 16;

    /// <summary>CSP の script-src nonce を作る関数（暗号学的乱数を Base64 にしたもの）。</summary>
    internal static Func<string> NonceFactory { get; set; } =
        () => Convert.ToBase64String(RandomNumberGenerator.GetBytes(NonceBytes));

    /// <summary>
    /// プレビューでリンクとして残す URI スキーム（大文字小文字を区別しない）。
    /// 相対パスやそれ以外のスキーム（file: など）は含めない。
    /// </summary>
    internal static readonly string[] AllowedLinkSchemes = { "http", "https", "mailto" };

    /// <summary>
    /// リンク URL が許可されたスキームか文書内アンカーかを判定する。
    /// 空白と制御文字を除いてから判定し、空・スキームの無い相対 URL・壊れた URL は不許可とする。
    /// </summary>
    internal static bool IsAllowedLinkUrl(string url)
    {
        // A null or empty URL is rejected before any parsing, so links with no target are removed
        // as well.
        if (string.IsNullOrEmpty(url)) return false;
        // URIパーサと同じく空白と制御文字を除いてから判定する
        var sb = new StringBuilder(url.Length);
        // Everything at or below the space character, plus DEL, is dropped. For example,
        // "java\tscript:x" becomes "javascript:x" and is then judged by its real scheme rather
        // than slipping past as scheme-less text.
        foreach (var c in url) if (c > ' ' && c != 0x7F) sb.Append(c);
        var candidate = sb.ToString();
        // A URL made only of spaces and control characters ends up empty here and is rejected.
        if (candidate.Length == 0) return false;
        // Fragment-only links such as "#intro" point at the GitHub-style heading ids inside the
        // same page, so they are kept.
        if (candidate[0] == '#') return true;                        // 文書内アンカーは同ドキュメント
        var colon = candidate.IndexOf(':');
        // The scheme is accepted only if its colon comes before any '/', '?' or '#'. "docs/a:b"
        // has its slash at 4 and its colon at 6, so it counts as relative and is rejected.
        var slash = candidate.IndexOfAny(new[] { '/', '?', '#' });   // 最初のスキーム区切り
        // スキームが書かれていないか、スキームより前にパス区切りがある＝相対/壊れた切れ端
        if (colon <= 0 || (slash >= 0 && slash < colon)) return false;
        var scheme = candidate[..colon];
        return AllowedLinkSchemes.Contains(scheme, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>許可されないリンクを外し、リンクの文字だけを残す。画像と e-mail のオートリンクは対象外。</summary>
    private static void NeutralizeUnsafeLinks(MarkdownDocument doc)
    {
        // インラインリンクは子要素を親へ押し上げてからリンク本体を外す。
        foreach (var link in doc.Descendants<LinkInline>().Where(l => !l.IsImage && !IsAllowedLinkUrl(l.Url)).ToList())
        {
            // The children are copied to a list first, because moving each one out of the link
            // changes the link's own child chain. Each child goes directly before the link, so the
            // text keeps its order.
            foreach (var child in link.ToList()) { child.Remove(); link.InsertBefore(child); }
            // Once all of its text has been lifted out, the empty link node is dropped. The words
            // stay in the paragraph, but no anchor element is produced.
            link.Remove();
        }
        // オートリンク（<https://...>）は安全なスキームだけ許し、外れたら生テキストに戻す。
        foreach (var auto in doc.Descendants<AutolinkInline>().Where(a => !a.IsEmail && !IsAllowedLinkUrl(a.Url)).ToList())
            auto.ReplaceBy(new LiteralInline(auto.Url));
    }

    /// <summary>
    /// プレビュー HTML を組み立てる（純粋関数・WebView2 非依存）。UI スレッドを止めないよう、
    /// 呼出し側はこれをバックグラウンドで実行する。
    /// </summary>
    /// <param name="markdown">md ファイルの本文。</param>
    /// <param name="hitLine">検索ヒットの行（1 始まり）。行番号の無い結果は -1。</param>
    /// <param name="hitColumn">検索ヒットの列（1 始まり）。-1=不明。分かればヒット行内で列を含む最小のブロックを選ぶ。</param>
    /// <param name="matchedText">検索で得られた一致文字列。
    /// 当該ブロック内で描画テキストの分割を跨がない範囲で &lt;mark&gt; 強調する。null=ブロック枠のみ。</param>
    /// <param name="bgColor">背景色。</param>
    /// <param name="fgColor">文字色。</param>
    /// <param name="hitBgColor">ヒット箇所の背景色。</param>
    /// <param name="hitFgColor">ヒット箇所の文字色。</param>
    /// <param name="fontFamily">フォント名。</param>
    /// <param name="tableWidths">前回の表示から引き継ぐ表の列幅。</param>
    public static string BuildHtml(
        string markdown, int hitLine, int hitColumn, string? matchedText,
        string bgColor, string fgColor, string hitBgColor, string hitFgColor, string fontFamily,
        IReadOnlyList<MarkdownTableWidths.Table>? tableWidths = null)
    {
        // UsePreciseSourceLocation でブロック要素の行番号を得る（行とブロックの対応付け用）。
        // HTML 直書き（<script> 等）は DisableHtml で無効化する（悪意あるファイルのスクリプト対策）。
        // 見出しの id は GitHub 形式で振る。
        var builder = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .UsePreciseSourceLocation()
            .DisableHtml();
        // This swaps whatever auto-identifier extension the advanced set registered for one using
        // GitHub options, so heading ids match the "#..." anchors that the link check keeps.
        builder.Extensions.ReplaceOrAdd<AutoIdentifierExtension>(new AutoIdentifierExtension(AutoIdentifierOptions.GitHub));
        var pipeline = builder.Build();
        // The document is parsed only once. RenderWithAnchor later renders this same tree several
        // times, changing attributes in place between the passes.
        var doc = Markdown.Parse(markdown, pipeline);
        // Unsafe links are removed before any rendering, so every later render, including each
        // anchor attempt, works from the pruned tree.
        NeutralizeUnsafeLinks(doc);             // 許可されないリンクは先に外す
        // The data-src-line values written here are the only link the page script has back to
        // source lines, for scroll sync, selection and __blockInfo.
        AddSourceLineAttributes(doc);           // 全ブロックに data-src-line（行マッピング用）

        string body;
        // hitLine and hitColumn are 1-based and are made 0-based here. A hitColumn of -1 or 0
        // gives a negative column, which FindHitBlock treats as unknown.
        var target = hitLine >= 1 ? FindHitBlock(doc, markdown, hitLine - 1, hitColumn - 1) : null;
        // ヒット行にかかるブロックが無ければ、行番号が最も近いブロックを採る。
        if (target == null && hitLine >= 1 && hitLine - 1 < (doc.LineStartIndexes?.Count ?? 0))
            target = doc.Descendants().OfType<Block>()
                .Where(b => b is not MarkdownDocument && !b.Span.IsEmpty)
                .OrderBy(b => Math.Abs(b.Line - (hitLine - 1)))
                .FirstOrDefault();
        // The nearest-line fallback above runs only when the hit line exists in the document's
        // line table. A line past the end leaves target null and no hit at all.
        if (target != null)
        {
            // ヒットブロック（付かなければその親→近いブロックへ）に id を付け、
            // 付与が反映された出力を採る（Markdig 内部属性名への依存を避ける）。
            body = RenderWithAnchor(doc, pipeline, target);
        }
        else
        {
            // With no target, no element carries the hit id, so the embedded script finds nothing
            // and skips both the highlight and the scroll.
            body = Render(doc, pipeline);
        }

        // 一致文字列は JSON 文字列としてスクリプトへ埋め込む（無ければ null＝文字強調なし）。
        var needleJson = string.IsNullOrEmpty(matchedText)
            ? "null" : JsonSerializer.Serialize(matchedText);
        // A new nonce is made for each page and used in both the CSP meta tag and the script tag.
        // Only the embedded script can then run, not script coming from document content.
        var nonce = NonceFactory();
        // The previous column widths go in as JSON, so tables the user resized keep their widths
        // after the page is rebuilt.
        return HtmlShell(body, needleJson, nonce, bgColor, fgColor, hitBgColor, hitFgColor, fontFamily,
            MarkdownTableWidths.ToJson(tableWidths));
    }

    /// <summary>
    /// 行の <paramref name="column"/>（1 始まり）から最大 <paramref name="matchLength"/> 文字を切り出す。
    /// 行が空・列や長さが不正・列が行末より後なら null。
    /// </summary>
    public static string? ExtractMatchedText(string? lineContent, int column, int matchLength)
    {
        // A column below 1 or a length below 1 yields null, which BuildHtml treats as "outline the
        // block only".
        if (string.IsNullOrEmpty(lineContent) || column < 1 || matchLength < 1) return null;
        var start = column - 1;
        // For "abcdef", column 7 gives start 6, which equals the length, so the result is null.
        if (start >= lineContent.Length) return null;   // 列が行末より後 → null
        // The match is cut short at the end of the line. For "abcdef", column 5 and length 10 give
        // start 4 and a length of min(10, 2) = 2, so the result is "ef".
        var len = Math.Min(matchLength, lineContent.Length - start);
        return lineContent.Substring(start, len);
    }

    /// <summary>全ブロックに data-src-line（=ブロック開始行+1・1 始まりのソース行）を付与する。</summary>
    private static void AddSourceLineAttributes(MarkdownDocument doc)
    {
        // Descendants walks inline nodes as well as blocks, so the list is filtered down to
        // blocks. Only blocks can carry their own element attributes here.
        foreach (var block in doc.Descendants().OfType<Block>())
        {
            // The root document and blocks with an empty span have no source position to record,
            // so they get no line attribute.
            if (block is MarkdownDocument || block.Span.IsEmpty) continue;
            // ブロックから HTML 属性を得る拡張メソッド（Markdig.Renderers.Html.HtmlAttributesExtensions）
            block.GetAttributes().AddProperty("data-src-line", (block.Line + 1).ToString());
        }
    }

    private static string Render(MarkdownDocument doc, MarkdownPipeline pipeline)
    {
        using var writer = new StringWriter();
        var renderer = new HtmlRenderer(writer);
        // Setup attaches the extension renderers from the pipeline, such as tables and custom
        // containers. Without it, those nodes would not render the way the pipeline parsed them.
        pipeline.Setup(renderer);
        renderer.Render(doc);
        writer.Flush();
        return writer.ToString();
    }

    /// <summary>
    /// 候補ブロックへ順に id とクラスを付けて描画し、id が出力に現れた最初の HTML を返す。
    /// どの候補でも現れなければ付けずに描画する。
    /// </summary>
    private static string RenderWithAnchor(MarkdownDocument doc, MarkdownPipeline pipeline, Block target)
    {
        // Success is detected by finding this exact text in the output, not by reading Markdig's
        // own attribute storage.
        const string anchor = "id=\"" + HitId + "\"";
        // Each attempt renders the whole document, so the cap means at most six anchored renders
        // plus one plain one. Because the candidate iterator is lazy, the sorted scan over all
        // blocks starts only if the target and its parents give fewer than six.
        foreach (var candidate in AnchorCandidates(doc, target).Take(6))   // 候補は最大 6 個（全文走査を避ける）
        {
            // The attribute object stays attached to the block after rendering, so an id left here
            // would show up in every later render.
            var attrs = candidate.GetAttributes();
            attrs.Id = HitId;
            // The outline class goes in with the id. The page script removes it only after it has
            // wrapped the matched text in a mark.
            attrs.AddClass("crimdio-hitblock");   // 文字強調できなかったときのブロック枠
            var html = Render(doc, pipeline);
            // The first render in which the id appears is returned as is, so only that candidate
            // carries the hit id and outline.
            if (html.Contains(anchor, StringComparison.Ordinal)) return html;
            // The id and class are cleared before the next try, so a later render cannot hold two
            // elements with the hit id. getElementById would pick only the first of them.
            attrs.Id = null;                            // 出力に現れなかった → 外して次の候補へ
            attrs.Classes?.Remove("crimdio-hitblock");
        }
        // If no candidate's renderer wrote the id, the page is rendered without a hit. The line
        // attributes are still present, so sync and selection keep working.
        return Render(doc, pipeline);
    }

    /// <summary>ヒットブロック→その親（文書を除く）→行の近いブロックの順。</summary>
    private static IEnumerable<Block> AnchorCandidates(MarkdownDocument doc, Block target)
    {
        // The nearest-line pass below would yield the target and its parents again, since their
        // distance is 0 or small. The set skips blocks already offered.
        var seen = new HashSet<Block>();
        if (seen.Add(target)) yield return target;
        // The walk goes outward and stops before the root document, which has no element of its
        // own to hold the id.
        for (var p = target.Parent; p != null && p is not MarkdownDocument; p = p.Parent)
            if (seen.Add(p)) yield return p;
        // OrderBy is stable, so blocks at the same line distance keep the order Descendants gives
        // them.
        foreach (var b in doc.Descendants().OfType<Block>()
                     .Where(b => b is not MarkdownDocument && !b.Span.IsEmpty)
                     .OrderBy(b => Math.Abs(b.Line - target.Line)))
            if (seen.Add(b)) yield return b;
    }

    /// <summary>ヒット行（0 始まり）にかかるブロックのうち、列を含む最小のもの（列が不明・該当なしなら行にかかる最小のもの）。
    /// tight リスト（空行の無いリスト）の項目内の段落は項目へ上げる。</summary>
    private static Block? FindHitBlock(MarkdownDocument doc, string markdown, int hitLine0, int hitCol0)
    {
        // LineStartIndexes holds the character offset at which each source line begins. A missing
        // table or a line past its end means no block can be matched.
        var starts = doc.LineStartIndexes;
        if (starts == null || hitLine0 >= starts.Count)
            return null;                                 // 行番号が文書の範囲外
        var t0 = starts[hitLine0];                       // 行の先頭位置
        // The line runs from t0 to end, inclusive. For a line that is not the last, end is one
        // before the next line start; for the last line it is the text length.
        var end = hitLine0 + 1 < starts.Count ? starts[hitLine0 + 1] - 1 : markdown.Length;
        // The column is clamped into the line. With line starts at 0, 3 and 6, line index 1 has t0
        // = 3 and end = 5, and a column index of 10 becomes min(13, max(3, 4)) = 4. An empty line
        // gives t0 itself.
        var t = hitCol0 >= 0 ? Math.Min(t0 + hitCol0, Math.Max(t0, end - 1)) : -1;  // 列の位置（行内に収める）。不明なら -1

        // Both trackers keep the shortest span seen. Spans nest, so the shortest one is the
        // innermost block.
        Block? containing = null;   // 列を含む最小
        Block? covering = null;     // 行をかぶる最小
        foreach (var b in doc.Descendants().OfType<Block>())
        {
            if (b is MarkdownDocument || b.Span.IsEmpty) continue;
            // This skips blocks whose inclusive span does not touch the range t0..end at all.
            if (b.Span.Start > end || b.Span.End < t0) continue;
            // The strict less-than means that among spans of equal length, the block met first is
            // kept.
            if (covering == null || b.Span.Length < covering.Span.Length) covering = b;
            // containing is tracked only when the column is known. It needs the clamped position t
            // to fall inside the block's inclusive span.
            if (t >= 0 && b.Span.Start <= t && t <= b.Span.End && (containing == null || b.Span.Length < containing.Span.Length))
                containing = b;
        }
        // A block holding the column beats one that merely touches the line. A paragraph spanning
        // the line is chosen over the list that only starts there.
        var best = containing ?? covering;
        // In a tight list, Markdig writes an item's paragraph without its own element, so an id on
        // the paragraph would not reach the HTML. The next lines move the choice up to the list
        // item.
        if (best == null) return null;
        // tight リスト項目内の段落 → 項目へ上げる
        if (best is ParagraphBlock && best.Parent is ListItemBlock li && li.Parent is ListBlock l && !l.IsLoose)
            best = li;
        return best;
    }

    /// <summary>
    /// プレビュー HTML の全体（CSP・CSS・スクリプト込み）を組み立てる。
    /// </summary>
    private static string HtmlShell(string body, string needleJson, string nonce,
                                    string bg, string fg, string hit, string hitFg, string font,
                                    string colWidthsJson) => $$"""
        <!DOCTYPE html>
        <html>
        <head>
        <meta charset="utf-8">
        <meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline'; script-src 'nonce-{{nonce}}'; img-src data:;">
        <style>
          body { background: {{bg}}; color: {{fg}}; font-family: '{{font}}', sans-serif;
                 line-height: 1.7; margin: 16px 20px; word-break: break-word; }
          h1, h2 { border-bottom: 1px solid color-mix(in srgb, {{fg}} 25%, transparent); padding-bottom: .2em; }
          pre { background: color-mix(in srgb, {{fg}} 8%, transparent); padding: 10px 12px;
                border-radius: 6px; overflow-x: auto; }
          code { background: color-mix(in srgb, {{fg}} 8%, transparent); padding: 1px 4px; border-radius: 4px; }
          pre code { background: none; padding: 0; }
          blockquote { border-left: 4px solid color-mix(in srgb, {{fg}} 30%, transparent);
                       margin-left: 0; padding-left: 12px; opacity: .85; }
          table { border-collapse: collapse; }
          th, td { border: 1px solid color-mix(in srgb, {{fg}} 35%, transparent); padding: 4px 10px; }
          th { background: color-mix(in srgb, {{fg}} 10%, transparent); }
          /* セルの境目（左右 4px）にマウスがあるときは左右矢印のカーソル（ドラッグで列幅を変える・ダブルクリックで自動幅へ戻す）。 */
          html.crimdio-col-resize, html.crimdio-col-resize * { cursor: col-resize !important; }
          a { color: inherit; }
          mark#crimdio-mark { background: {{hit}}; color: {{hitFg}}; border-radius: 2px; }
          .crimdio-hitblock { outline: 2px solid {{hit}}; outline-offset: 4px; border-radius: 2px; }
          /* もう片方の選択を映した範囲（CSS Custom Highlight API＝DOM を変えずに色だけ塗る）と、対応付けできないときの細い選択マーク。
             色はアプリが __mirrorSelect で CSS 変数に入れる（検索ヒットとは別系統の色）。 */
          ::highlight(crimdio-mirror) { background-color: var(--crimdio-mirror-bg); color: var(--crimdio-mirror-fg); }
          #crimdio-mirror-caret { position: absolute; width: 3px; background: var(--crimdio-mirror-mark); pointer-events: none; z-index: 10; }
        </style>
        </head>
        <body>
        {{body}}
        <script nonce="{{nonce}}">
        (function () {
          var needle = {{needleJson}};
          var el = document.getElementById('{{HitId}}');
          if (!el) return;
          var target = el;
          if (needle) {
            var w = document.createTreeWalker(el, NodeFilter.SHOW_TEXT);
            var n;
            while ((n = w.nextNode())) {
              var i = n.data.indexOf(needle);
              if (i >= 0) {
                try {
                  var r = document.createRange();
                  r.setStart(n, i); r.setEnd(n, i + needle.length);
                  var m = document.createElement('mark');
                  m.id = 'crimdio-mark';
                  r.surroundContents(m);
                  el.classList.remove('crimdio-hitblock');   // 文字強調に成功したらブロック枠は外す
                  target = m;
                } catch (e) { /* 分割不能な位置なら ブロック強調のまま */ }
                break;
              }
            }
          }
          var go = function () { target.scrollIntoView({ block: 'center' }); };
          // フォント読み込み後の再レイアウトで位置がずれるため、即時＋確定後の二度スクロールする
          // （CJK フォントでは表の高さが読み込み前後で大きく変わる）。
          go();
          if (document.fonts && document.fonts.ready) { document.fonts.ready.then(function () { requestAnimationFrame(go); }); }
          window.addEventListener('load', function () { requestAnimationFrame(go); });
        })();

        // ソースペインとのスクロール同期（タブ切替時に最上行を合わせる）。
        // data-src-line（ブロック単位）を対応表として、行→要素／表示位置→行 を相互変換する。
        window.__syncToLine = function (line) {
          var els = document.querySelectorAll('[data-src-line]');
          var target = null;
          for (var i = 0; i < els.length; i++) {
            if (parseInt(els[i].getAttribute('data-src-line'), 10) <= line) target = els[i]; else break;
          }
          if (target) window.scrollTo(0, target.getBoundingClientRect().top + window.scrollY);
        };
        window.__getTopLine = function () {
          var els = document.querySelectorAll('[data-src-line]');
          var best = 1;
          for (var i = 0; i < els.length; i++) {
            if (els[i].getBoundingClientRect().top <= 1) best = parseInt(els[i].getAttribute('data-src-line'), 10); else break;
          }
          return best;
        };

        // 選択の対応付け。文字の突き合わせはアプリ側（MarkdownSelectionMap）が行い、ここは「段落の文字の何文字目」と DOM の位置の変換だけを行う。
        // アプリからは数値と色（16 進）だけを受け取り、ファイルの文字列は受け取らない（スクリプトとして解釈させる余地を作らない）。
        // 同じ行番号の要素が入れ子・並びで複数ある（表の行 tr とその各セル td、リスト項目 li と中の段落 等）ときは、
        // 文書順で最初のもの（行全体を含む外側）を採る。最後のものを採ると表の最後のセルだけが段落扱いになり、他のセルの文字が見つからない。
        function crimdioBlockAt(line) {
          var els = document.querySelectorAll('[data-src-line]');
          var t = null, tl = -1;
          for (var i = 0; i < els.length; i++) {
            var l = parseInt(els[i].getAttribute('data-src-line'), 10);
            if (l > line) break;
            if (l > tl) { t = els[i]; tl = l; }
          }
          return t;
        }
        // el から、同じ行番号を持つ最も外側の祖先へ上がる（crimdioBlockAt と同じ要素を段落として扱うため）。
        function crimdioOuterSameLine(el) {
          var v = el.getAttribute('data-src-line');
          var p = el.parentElement;
          while (p) {
            if (p.hasAttribute && p.hasAttribute('data-src-line')) {
              if (p.getAttribute('data-src-line') !== v) break;
              el = p;
            }
            p = p.parentElement;
          }
          return el;
        }
        function crimdioPosAt(block, off) {
          var w = document.createTreeWalker(block, NodeFilter.SHOW_TEXT);
          var n, acc = 0, last = null;
          while ((n = w.nextNode())) {
            var len = n.nodeValue.length;
            if (off <= acc + len) return { node: n, offset: off - acc };
            acc += len; last = n;
          }
          return last ? { node: last, offset: last.nodeValue.length } : { node: block, offset: 0 };
        }
        // ソースの行（1 始まり）を含む段落の行番号と文字（ソース→プレビューの対応付けにアプリが使う）。
        window.__blockInfo = function (line) {
          var b = crimdioBlockAt(line);
          return b ? { line: parseInt(b.getAttribute('data-src-line'), 10), text: b.textContent } : null;
        };
        window.__clearMirror = function () {
          if (window.CSS && CSS.highlights) CSS.highlights.delete('crimdio-mirror');
          var c = document.getElementById('crimdio-mirror-caret');
          if (c) c.remove();
        };
        // 段落（line で特定）の文字の start から len 文字を、もう片方の選択として色付けする。len=0 は細い選択マーク。見えなければスクロールする。
        window.__mirrorSelect = function (line, start, len, bg, fg, mark) {
          window.__clearMirror();
          var b = crimdioBlockAt(line);
          if (!b) return false;
          var root = document.documentElement.style;
          root.setProperty('--crimdio-mirror-bg', bg);
          root.setProperty('--crimdio-mirror-fg', fg);
          root.setProperty('--crimdio-mirror-mark', mark);
          var a = crimdioPosAt(b, start);
          var r = document.createRange();
          r.setStart(a.node, a.offset);
          var rect;
          if (len > 0) {
            var e = crimdioPosAt(b, start + len);
            r.setEnd(e.node, e.offset);
            if (window.CSS && CSS.highlights && window.Highlight) CSS.highlights.set('crimdio-mirror', new Highlight(r));
            rect = r.getBoundingClientRect();
          } else {
            r.collapse(true);
            rect = (r.getClientRects()[0]) || r.getBoundingClientRect();
            if (!rect || (rect.width === 0 && rect.height === 0)) rect = b.getBoundingClientRect();
            var m = document.createElement('div');
            m.id = 'crimdio-mirror-caret';
            m.style.left = (rect.left + window.scrollX - 1) + 'px';
            m.style.top = (rect.top + window.scrollY) + 'px';
            m.style.height = Math.max(rect.height, 16) + 'px';
            document.body.appendChild(m);
          }
          // 古い本物の選択が残ると紛らわしいので外す（アプリはこの変化を「選択が空になった」として扱う）。
          var s = window.getSelection(); if (s) s.removeAllRanges();
          if (rect && (rect.top < 0 || rect.bottom > window.innerHeight))
            window.scrollTo(0, Math.max(0, rect.top + window.scrollY - window.innerHeight / 3));
          return true;
        };
        // 表の列幅をドラッグで変える（すべてのセルの境目・左右 4px）。変えた表は table-layout: fixed＋colgroup の幅で描き、
        // 折り返しはブラウザ部品が計算し直す。境目のダブルクリックで自動幅へ戻す。アプリは描き直しの直前に __getColWidths で読み取り、
        // 次の HTML の crimdioColInit（数値だけの JSON）で戻す（ビューアを閉じるまで保持・設定へは保存しない）。
        (function () {
          var MIN = 40;
          var init = {{colWidthsJson}};
          var tables = document.querySelectorAll('table');
          function headCells(t) { return t.rows.length ? t.rows[0].cells : []; }
          function cols(t) { var cg = t.querySelector(':scope > colgroup.crimdio-cols'); return cg ? cg.children : null; }
          function setWidths(t, ws) {
            var cg = t.querySelector(':scope > colgroup.crimdio-cols');
            if (!cg) {
              cg = document.createElement('colgroup'); cg.className = 'crimdio-cols';
              for (var k = 0; k < ws.length; k++) cg.appendChild(document.createElement('col'));
              t.insertBefore(cg, t.firstChild);
            }
            var sum = 0;
            for (var j = 0; j < ws.length; j++) { cg.children[j].style.width = ws[j] + 'px'; sum += ws[j]; }
            t.style.tableLayout = 'fixed';
            t.style.width = sum + 'px';
            t.setAttribute('data-crimdio-resized', '1');
          }
          function reset(t) {
            var cg = t.querySelector(':scope > colgroup.crimdio-cols'); if (cg) cg.remove();
            t.style.tableLayout = ''; t.style.width = ''; t.removeAttribute('data-crimdio-resized');
          }
          function widthsOf(t) {
            var c = cols(t), hc = headCells(t), ws = [];
            for (var j = 0; j < hc.length; j++)
              ws.push(Math.max(MIN, c ? Math.round(parseFloat(c[j].style.width)) : Math.ceil(hc[j].getBoundingClientRect().width) + 1));   // 自動幅から固定へ移すときは切り上げ（切り捨てると他の列の文字が折り返す）
            return ws;
          }
          // セルの境目（右端・左端から EDGE px 以内）にあれば、その境目の左側の列を返す。部品は付けず位置で判定する（大きな表でも重くならない）。
          var EDGE = 4;
          function edgeAt(e) {
            var cell = e.target && e.target.closest ? e.target.closest('td, th') : null;
            if (!cell) return null;
            var t = cell.closest('table');
            if (!t) return null;
            var r = cell.getBoundingClientRect();
            if (e.clientX >= r.right - EDGE) return { t: t, idx: cell.cellIndex };
            if (e.clientX <= r.left + EDGE && cell.cellIndex > 0) return { t: t, idx: cell.cellIndex - 1 };
            return null;
          }
          var drag = null;
          document.addEventListener('mousemove', function (e) {
            if (drag) {
              drag.ws[drag.idx] = Math.max(MIN, Math.round(drag.w0 + e.clientX - drag.x0));
              setWidths(drag.t, drag.ws);
              return;
            }
            document.documentElement.classList.toggle('crimdio-col-resize', !!edgeAt(e));
          });
          document.addEventListener('mousedown', function (e) {
            if (e.button !== 0) return;
            var h = edgeAt(e);
            if (!h || h.idx >= headCells(h.t).length) return;
            e.preventDefault();   // 境目では文字の選択を始めない
            var ws = widthsOf(h.t);
            setWidths(h.t, ws);
            drag = { t: h.t, idx: h.idx, ws: ws, x0: e.clientX, w0: ws[h.idx] };
          }, true);
          document.addEventListener('mouseup', function () { drag = null; });
          document.addEventListener('dblclick', function (e) {
            var h = edgeAt(e);
            if (!h) return;
            e.preventDefault();
            reset(h.t);
          }, true);
          // 覚えていた列幅を戻す（同じ順番の表で、列数が同じときだけ）。
          for (var m = 0; m < init.length; m++) {
            var t = tables[init[m].i];
            if (t && headCells(t).length === init[m].w.length) setWidths(t, init[m].w);
          }
          window.__getColWidths = function () {
            var out = [];
            for (var n = 0; n < tables.length; n++)
              if (tables[n].hasAttribute('data-crimdio-resized')) out.push({ i: n, w: widthsOf(tables[n]) });
            return out;
          };
        })();
        // プレビューの選択（本物の選択）。段落の行番号・段落の先頭から選択開始までの文字・選択した文字。選択が無ければ null。
        window.__getSelectionInfo = function () {
          var s = window.getSelection();
          if (!s || s.rangeCount === 0 || s.isCollapsed) return null;
          var r = s.getRangeAt(0);
          var el = r.startContainer.nodeType === 1 ? r.startContainer : r.startContainer.parentElement;
          while (el && !(el.hasAttribute && el.hasAttribute('data-src-line'))) el = el.parentElement;
          if (!el) return null;
          el = crimdioOuterSameLine(el);
          var pre = document.createRange();
          pre.setStart(el, 0);
          pre.setEnd(r.startContainer, r.startOffset);
          return { line: parseInt(el.getAttribute('data-src-line'), 10), prefix: pre.toString(), text: r.toString() };
        };
        </script>
        </body>
        </html>
        """;
}
