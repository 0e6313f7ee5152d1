/*
 * Pulls searchable text out of a PowerPoint package opened as a zip archive, appending each piece
 * to a shared list of DocLine through AddLines with a localized location label and a slide number.
 * Template text comes from layout or master parts, skipping placeholder shapes other than footers.
 * Comment author names are resolved from the presentation's author list and matched to each
 * slide's comment parts. Comment bodies are streamed from a single comment part. Slide order is
 * rebuilt from presentation.xml and its relationships, and a slide number is parsed from a slide
 * part name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Sylavo.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace Sylavo.Core;

public static partial class DocTextExtractor
{
    /// <summary>
    /// Each a:p paragraph becomes one text; a:t runs are concatenated and a:br becomes a newline,
    /// while every other element contributes nothing. Lines are tagged as master/layout content
    /// with slide number 0.
    /// </summary>
    private static void AddPptTemplateLines(ZipArchive zip, string partPath, string location, List<DocLine> lines)
    {
        XDocument? doc = LoadPart(zip, partPath);
        if (doc == null)
            return;

        // 既定プレースホルダー図形内の段落は除く。
        foreach (XElement para in doc.Descendants(NsA + "p"))
        {
            // Only the nearest p:sp ancestor is checked, so paragraphs that sit outside any shape
            // are always kept.
            XElement? shape = para.Ancestors(NsP + "sp").FirstOrDefault();
            if (shape != null && IsPptDefaultPlaceholder(shape))
                continue;
            StringBuilder sb = new();
            // Descendants are visited in document order, so runs join in reading order.
            foreach (XElement el in para.Descendants())
            {
                if (el.Name == NsA + "t")
                    sb.Append(el.Value);
                else if (el.Name == NsA + "br")
                    sb.Append('\n');
            }
            AddLines(lines, sb.ToString(), location, 0, false, false, -1, DocPartKind.Body, -1, 0, 0,
                DocAnchorUnit.None, null, false, true, false, ChartElement.None, -1, -1, false, "",
                WordRevisionKind.None, false, false, null, SearchContentKind.MasterLayout, "", false);
        }
    }

    /// <summary>レイアウト/マスター template 検索で拾わないプレースホルダー判定。フッター(ftr)以外の
    /// プレースホルダー図形(p:ph を持つもの)を既定扱いにする。</summary>
    private static bool IsPptDefaultPlaceholder(XElement sp)
    {
        XElement? ph = sp.Descendants(NsP + "ph").FirstOrDefault();
        // A p:ph without a type attribute yields null, which is not "ftr", so it also counts as a
        // default placeholder.
        return ph != null && !string.Equals((string?)ph.Attribute("type"), "ftr", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>PowerPoint のスライドコメントの作成者名。作成者名はプレゼンテーション配下の
    /// 作成者一覧から解決し、同一作成者が同スライドに複数回書いても 1 回だけ入れる。</summary>
    private static void ExtractPptCommentAuthors(ZipArchive zip, IEnumerable<(string full, int slideNum)> slides, List<DocLine> lines)
    {
        // Ids compare case-insensitively, and TryAdd keeps the first name when the same id appears
        // in more than one authors part.
        Dictionary<string, string> authors = new(StringComparer.OrdinalIgnoreCase);
        foreach (string authorsPath in ResolvePptParts(zip, "ppt/presentation.xml", "commentAuthors", "/authors"))
        {
            XDocument? doc = LoadPart(zip, authorsPath);
            if (doc == null)
                continue;
            foreach (XElement el in doc.Descendants())
            {
                string local = el.Name.LocalName;
                // Both the cmAuthor and author element names are accepted.
                if (local is not ("cmAuthor" or "author"))
                    continue;
                string? id = (string?)el.Attribute("id");
                string? name = (string?)el.Attribute("name");
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrWhiteSpace(name))
                    authors.TryAdd(id, name);
            }
        }
        // Without any resolved author there is nothing to match, so no comment part is read.
        if (authors.Count == 0)
            return;

        string loc = LocaleManager.Get("LocCommentAuthor");
        // The key is "name|slide": one author writing three comments on slide 2 yields one line,
        // and that author on slide 3 yields another. Names compare ordinally, so differing case
        // gives separate lines.
        HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
        foreach ((string full, int slideNum) in slides)
        {
            foreach (string commentsPath in ResolvePptParts(zip, full, "comments", "threadedComment"))
            {
                XDocument? doc = LoadPart(zip, commentsPath);
                if (doc == null)
                    continue;
                foreach (XElement el in doc.Descendants())
                {
                    // Any element at any depth with an authorId attribute counts, and ids missing
                    // from the author map are ignored.
                    string? aid = (string?)el.Attribute("authorId");
                    if (!string.IsNullOrEmpty(aid) && authors.TryGetValue(aid!, out string? name)
                        && done.Add($"{name}|{slideNum}"))
                    {
                        AddLines(lines, name, loc, slideNum, false, true, -1, DocPartKind.Body, -1, 0, 0,
                            DocAnchorUnit.Slide, null, false, true, false, ChartElement.None, -1, -1, false, "",
                            WordRevisionKind.None, false, false, null, SearchContentKind.CommentAuthor, "", false);
                    }
                }
            }
        }
    }

    /// <summary>zip 内の相対パスを解決する(区切りは /)。</summary>
    internal static string ResolveZipRelative(string baseDir, string target)
    {
        // Backslashes become slashes, and a leading '/' means the package root. Example: base
        // "ppt/slides" with "../comments/comment1.xml" gives "ppt/comments/comment1.xml". A ".."
        // past the root is dropped rather than failing.
        target = target.Replace('\\', '/');
        if (target.StartsWith('/'))
            return target[1..];
        List<string> segs = new(baseDir.Split('/', StringSplitOptions.RemoveEmptyEntries));
        foreach (string seg in target.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (seg == ".")
                continue;
            if (seg == "..")
            {
                if (segs.Count > 0)
                    segs.RemoveAt(segs.Count - 1);
                continue;
            }
            segs.Add(seg);
        }
        return string.Join('/', segs);
    }

    /// <summary>1 コメント分の XML(<c>ppt/comments/comment1.xml</c>)から本文(<c>p:text</c>)を抜く。</summary>
    private static void ExtractPptCommentPart(ZipArchive zip, string partPath, int slideNum, List<DocLine> lines)
    {
        // Streams the part and handles two layouts: text written directly inside a text element,
        // and txBody where only a:t content counts. Each finished block is emitted as one comment
        // line.
        ZipArchiveEntry? e = zip.GetEntry(partPath);
        if (e == null)
            return;
        using Stream stream = e.Open();
        using XmlReader xr = XmlReader.Create(stream, XmlSettings);
        StringBuilder sb = new();
        bool inText = false, inBody = false, inT = false;
        void Emit()
        {
            AddLines(lines, sb.ToString(), LocaleManager.Get("LocComment"), slideNum, false, true, -1, DocPartKind.Body, -1, 0, 0,
                DocAnchorUnit.Slide, null, false, true, false, ChartElement.None, -1, -1, false, "",
                WordRevisionKind.None, false, false, null, null, "", false);
            sb.Clear();
        }
        while (xr.Read())
        {
            switch (xr.NodeType)
            {
                case XmlNodeType.Element:
                    switch (xr.LocalName)
                    {
                        case "text":
                            // An empty <text/> has no end tag, so it is skipped to avoid leaving
                            // inText set.
                            if (xr.IsEmptyElement)
                                continue;
                            inText = true;
                            sb.Clear();
                            // Inside a switch, continue moves on to the next node of the outer
                            // read loop.
                            continue;
                        case "txBody":
                            inBody = true;
                            sb.Clear();
                            continue;
                        case "t":
                            // An a:t outside txBody, or an empty one, is ignored because no
                            // matching end tag would clear the flag.
                            inT = inBody && !xr.IsEmptyElement;
                            break;
                    }
                    break;
                // Whitespace nodes are appended when the reader reports them, so spacing between
                // runs survives.
                case XmlNodeType.Text or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace:
                    if (inText || inT)
                        sb.Append(xr.Value);
                    break;
                case XmlNodeType.EndElement:
                    switch (xr.LocalName)
                    {
                        case "t":
                            inT = false;
                            break;
                        case "text":
                            if (inText)
                            {
                                Emit();
                                inText = false;
                            }
                            break;
                        case "txBody":
                            if (inBody)
                            {
                                Emit();
                                inBody = false;
                            }
                            break;
                    }
                    break;
            }
        }
    }

    /// <summary>プレゼンテーション定義順(p:sldIdLst → 関係 → 目標名)での スライド目標名 → 順序 を作る。失敗時は null。</summary>
    private static Dictionary<string, int>? LoadPptSlideOrder(ZipArchive zip)
    {
        XDocument? doc = LoadPart(zip, "ppt/presentation.xml");
        // Any missing step in the chain leaves sldIds null and the method gives up.
        List<XElement>? sldIds = doc?.Root?.Element(NsP + "sldIdLst")?.Elements(NsP + "sldId").ToList();
        if (sldIds == null || sldIds.Count == 0)
            return null;
        Dictionary<string, string> rels = LoadRelationships(zip, "ppt/_rels/presentation.xml.rels", "ppt");
        Dictionary<string, int> order = new(StringComparer.OrdinalIgnoreCase);
        int idx = 0;
        foreach (XElement sldId in sldIds)
        {
            string? rid = (string?)sldId.Attribute(NsR + "id");
            // A single unresolved relationship id discards the whole order instead of returning a
            // partial one.
            if (rid == null || !rels.TryGetValue(rid, out string? target))
                return null;
            // Repeated targets keep their first position, and idx grows only for new targets, so
            // the numbers stay contiguous. Example: targets A, A, B give A=1, B=2.
            if (!order.ContainsKey(target))
                order[target] = ++idx;
        }
        return order;
    }

    /// <summary>スライド目標名(ppt/slides/slideN.xml)から番号 N だけを取り出す。</summary>
    private static int SlideNumber(string fullName)
    {
        // Example: "ppt/slides/slide12.xml" gives the file name "slide12.xml" and dot=7, so the
        // span from 5 of length 2 parses to 12. "slide.xml" has dot=5, which is not greater than
        // 5, so it returns -1. A name without '/' is used whole.
        string file = fullName[(fullName.LastIndexOf('/') + 1)..];
        const string head = "slide";
        int dot = file.LastIndexOf('.');
        return dot > head.Length && int.TryParse(file.AsSpan(head.Length, dot - head.Length), out int n) ? n : -1;
    }
}
