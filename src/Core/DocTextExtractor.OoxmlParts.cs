using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Sylavo.Core.Models;

namespace Sylavo.Core;

public static partial class DocTextExtractor
{
    // Bookmarks, content-control aliases/tags/list items, legacy form-field
    // dropdown entries and field instructions from one Word part, skipping
    // everything inside the given container element.
    private static void ExtractWordFieldBookmarkSdt(XDocument doc, XName txbx, List<DocLine> lines, SearchScope scope)
    {
        // The two scope flags are read once; AddMarker uses them to gate each marker, depending on
        // whether LocFieldMarker classifies it as a field.
        bool sideText = scope.Has(SearchContentKind.ParagraphSideText);
        bool formCtl = scope.Has(SearchContentKind.FormControls);
        int totalParas = doc.Descendants(NsW + "p").Count(p => p.Ancestors(txbx).Count() == 1);
        int paraNo = 0;
        // Stack of open complex fields, innermost last: the instruction text collected so far, the
        // position where the field began, and whether its instruction has already been reported.
        // Nested fields push on top, so instrText always goes to the innermost open field.
        var fldChars = new List<(StringBuilder instr, int para, bool supp)>();
        void AddMarker(string name, int para, string loc, string? listText)
        {
            // A negative position is replaced by a fixed string instead of FmtPara; LocFieldMarker
            // then yields both the final text and whether the marker counts as a field.
            LocFieldMarker(name, para < 0 ? "0001" : FmtPara(para), listText, out bool isField, out string text);
            // Field markers are kept only with ParagraphSideText in scope, and all other markers
            // only with FormControls. paraNo is the count of w:p elements entered so far, while
            // para is the element's own position.
            if (isField ? sideText : formCtl) AddLines(lines, text, LocaleManager.Get(loc), paraNo, false, false, para, DocPartKind.Body);
        }
        void FieldEntries(string instr, int para)
        {
            // Fallback for instructions that fieldCode does not match: only XE and TC instructions
            // produce entries here, tagged by which of the two they are.
            foreach (var (text, isIndex) in FieldEntryTexts(instr))
                AddMarker(isIndex ? "FldXE" : "FldTC", para, "LocFieldEntry", text);
        }
        void FieldInstr(string instr, int para)
        {
            // When fieldCode matches, the matched text becomes the marker name, and the first
            // capture group of fieldString that succeeded, if any, becomes the list text;
            // otherwise the instruction is parsed for XE/TC entry texts.
            if (fieldCode.Match(instr) is { Success: true } fm)
                AddMarker(fm.Value, para, "LocFieldInstruction", fieldString.Match(instr)
                          is { Success: true } fs ? fs.Groups.Cast<Group>().Skip(1)
                          .FirstOrDefault(g => g.Success)?.Value : null);
            else FieldEntries(instr, para);
        }
        // A single pass in document order, so paragraph counting and the begin/separate/end field
        // stack follow the reading order of the part.
        foreach (var e in doc.Descendants())
        {
            if (e.Name.Namespace != NsW || e.Ancestors(txbx).Any()) continue;
            switch (e.Name.LocalName)
            {
                // Counts only paragraphs outside the container, because the check above skips
                // elements inside it first.
                case "p": paraNo++; break;
                // Bookmark names that start with an underscore are skipped; every other name is
                // passed as both the marker name and its list text.
                case "bookmarkStart" when (string?)e.Attribute(NsW + "name") is { } name && !name.StartsWith('_'):
                    AddMarker(name, WordPosition(e).p, "LocBookmark", name);
                    break;
                case "sdtPr":
                    int para = WordPosition(e).p;
                    // Alias and tag are each sent even when absent, as an empty string, so
                    // LocFieldMarker and the scope check decide whether anything is added.
                    AddMarker((string?)e.Element(NsW + "alias")?.Attribute(NsW + "val") ?? string.Empty, para, "LocSdtAlias", string.Empty);
                    AddMarker((string?)e.Element(NsW + "tag")?.Attribute(NsW + "val") ?? string.Empty, para, "LocSdtTag", string.Empty);
                    // A dropDownList is used when present, otherwise a comboBox. Each item reports
                    // its displayText, or its value when displayText is absent.
                    var list = e.Element(NsW + "dropDownList") ?? e.Element(NsW + "comboBox");
                    if (list != null) foreach (var item in list.Elements(NsW + "listItem"))
                        AddMarker((string?)item.Attribute(NsW + "displayText") ?? (string?)item.Attribute(NsW + "value") ?? string.Empty,
                            para, "LocListItem", string.Empty);
                    break;
                case "ffData":
                    // The legacy form field's own name goes along as the list text of each of its
                    // dropdown entries.
                    string name2 = (string?)e.Element(NsW + "name")?.Attribute(NsW + "val") ?? string.Empty;
                    foreach (var item in e.Element(NsW + "ddList")?.Elements(NsW + "listEntry") ?? Array.Empty<XElement>())
                        AddMarker((string?)item.Attribute(NsW + "val") ?? string.Empty,
                            WordPosition(e).p, "LocListItem", name2);
                    break;
                case "fldSimple":
                    FieldInstr((string?)e.Attribute(NsW + "instr") ?? string.Empty, WordPosition(e).p);
                    break;
                // Instruction text counts only while a field is open and before its separator; any
                // instrText after that point is ignored.
                case "instrText" when fldChars.Count > 0 && !fldChars[^1].supp:
                    fldChars[^1].instr.Append(e.Value);
                    break;
                case "fldChar":
                    switch ((string?)e.Attribute(NsW + "fldCharType"))
                    {
                        case "begin":
                            // A new field starts with an empty instruction and records where it
                            // began, so its markers are placed at the field start, not at the
                            // separator or end.
                            fldChars.Add((new StringBuilder(), WordPosition(e).p, false));
                            break;
                        case "separate":
                            if (fldChars.Count > 0 && !fldChars[^1].supp)
                            {
                                // At the separator the instruction is complete, so it is reported
                                // now.
                                FieldInstr(fldChars[^1].instr.ToString(), fldChars[^1].para);
                                // The value-tuple element is replaced as a whole, which sets the
                                // reported flag so that the matching end does not report the same
                                // instruction a second time.
                                fldChars[^1] = (fldChars[^1].instr, fldChars[^1].para, true);
                            }
                            break;
                        // An end with no open field matches no case and is ignored; otherwise the
                        // innermost field is popped, and outer fields keep collecting instrText
                        // afterwards.
                        case "end" when fldChars.Count > 0:
                            var last = fldChars[^1];
                            fldChars.RemoveAt(fldChars.Count - 1);
                            // A field without a separator has its instruction reported here.
                            if (!last.supp) FieldInstr(last.instr.ToString(), last.para);
                            break;
                    }
                    break;
            }
        }
    }

    // The XE/TC entry texts in a field instruction: the first argument, and
    // for XE also each \t argument. An instruction starting with a quoted
    // token yields nothing.
    private static IEnumerable<(string text, bool isIndex)> FieldEntryTexts(string instr)
    {
        int i = 0;
        // The first token is the field name, e.g. XE in XE "Main" \t "See Topic".
        string? tok = NextFieldToken(instr, ref i, out bool firstQuoted);
        if (tok == null || firstQuoted) yield break;
        // Field names compare case-insensitively, so xe and Tc are accepted as well.
        bool isIndex = tok.Equals("XE", StringComparison.OrdinalIgnoreCase);
        if (!isIndex && !tok.Equals("TC", StringComparison.OrdinalIgnoreCase)) yield break;
        // first marks the first argument slot, and subtopic marks the slot right after an XE \t
        // switch. Example: XE "Main" \t "See Topic" \b yields "Main" and then "See Topic"; TC
        // "Title" \l 2 yields only "Title".
        bool first = true, subtopic = false;
        while (NextFieldToken(instr, ref i, out bool quoted) is { } t)
        {
            // An unquoted token that starts with a backslash is a switch. Any switch uses up the
            // first slot, so XE \b "x" yields nothing.
            if (!quoted && t.StartsWith('\\'))
            {
                // Only \t on an XE field makes the following argument an entry; a switch argument
                // such as the 2 in \l 2 is skipped.
                subtopic = isIndex && t.Equals("\\t", StringComparison.OrdinalIgnoreCase); first = false;
            }
            else
            {
                if (first || subtopic) yield return (t, isIndex);
                first = false; subtopic = false;
            }
        }
    }

    // One field-instruction token: a quoted string or a whitespace-delimited
    // run (verbatim otherwise - no word-level unescaping).
    private static string? NextFieldToken(string s, ref int i, out bool quoted)
    {
        quoted = false;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        if (i >= s.Length) return null;
        // A quoted token runs to the next double quote, or to the end of the string when the quote
        // is never closed. Example: "a b" c yields a b, then c.
        if (s[i] == '"')
        {
            quoted = true;
            int start = ++i;
            while (i < s.Length && s[i] != '"') i++;
            string t = s[start..i];
            // Steps past the closing quote, when there is one, so the next call starts after it.
            if (i < s.Length) i++;
            return t;
        }
        int from = i;
        while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
        return s[from..i];
    }

    // ---- SmartArt
    private static void ExtractWordSmartArt(ZipArchive zip, XDocument doc, List<DocLine> lines)
    {
        // Diagram references in the main document part; each dm attribute is a relationship id of
        // the diagram's data part.
        var refs = doc.Descendants(NsDgm + "relIds").ToList();
        if (refs.Count == 0) return;
        var rels = LoadRelationships(zip, "word/_rels/document.xml.rels", "word");
        // n counts only references that resolve to a target, so diagrams are numbered 1, 2, …
        // without gaps for unresolved ids; a target missing from the zip still uses up a number,
        // and AddSmartArtLines returns on its null document.
        int n = 0;
        foreach (var r in refs)
        {
            if ((string?)r.Attribute(NsR + "dm") is { } dmRel && rels.TryGetValue(dmRel, out var target))
            {
                n++;
                AddSmartArtLines(LoadPart(zip, target), lines, n, DocAnchorUnit.None);
            }
        }
    }

    private static void AddSmartArtLines(XDocument? data, List<DocLine> lines, int order, DocAnchorUnit anchorUnit)
    {
        if (data?.Root == null) return;
        string loc = LocaleManager.Get("LocSmartArt");
        int pointIndex = 0;
        // Each point that has text contributes one line; its DrawingML paragraphs are joined with
        // newlines, and a:br also becomes a newline.
        foreach (var point in data.Descendants(NsDgm + "pt"))
        {
            var t = point.Element(NsDgm + "t");
            if (t == null) continue;
            var sb = new StringBuilder();
            foreach (var ap in t.Elements(NsA + "p"))
            {
                if (sb.Length > 0) sb.Append('\n');
                foreach (var e in ap.Descendants())
                {
                    if (e.Name == NsA + "t") sb.Append(e.Value);
                    else if (e.Name == NsA + "br") sb.Append('\n');
                }
            }
            var text = sb.ToString();
            // Each non-empty point gets the next sequence number.
            if (text.Trim().Length > 0) { AddLines(lines, text, loc, order, true, false, -1, DocPartKind.Body, pointIndex, 0, 0, anchorUnit, null, true, false, false); pointIndex++; }
        }
    }

    // ---- Chart text: title, axis titles, series names, category/value
    // cache points and data labels --------
    private static void ExtractWordCharts(ZipArchive zip, XDocument doc, List<DocLine> lines)
    {
        // Chart frames in the main document; the r:id on each is looked up in document.xml.rels,
        // and n numbers only the resolved ones.
        var refs = doc.Descendants(NsC + "chart").ToList();
        if (refs.Count == 0) return;
        var rels = LoadRelationships(zip, "word/_rels/document.xml.rels", "word");
        int n = 0;
        foreach (var r in refs)
        {
            if ((string?)r.Attribute(NsR + "id") is { } id && rels.TryGetValue(id, out var target))
            {
                n++;
                // The chart number is passed as both the chart number and the order of the lines.
                AddChartLines(LoadPart(zip, target), lines, n, n, DocAnchorUnit.None);
            }
        }
    }

    private static void AddChartLines(XDocument? chart, List<DocLine> lines,
        int chartNo, int order, DocAnchorUnit anchorUnit)
    {
        foreach (var text in ChartTexts(chart))
            AddChartLine(lines, text.Text, text.Element, chartNo, order, anchorUnit,
                text.SeriesIndex, text.PointIndex);
    }

    internal static IEnumerable<ChartText> ChartTexts(XDocument? chart)
    {
        var root = chart?.Root;
        if (root == null) yield break;
        // Fallback copies repeat the content of the chosen alternative.
        foreach (var fallback in root.Descendants(NsMc + "Fallback").ToList()) fallback.Remove();
        var cChart = root.Element(NsC + "chart");
        if (cChart == null) yield break;
        // The title is yielded even when it is empty; AddChartLine drops blank texts later.
        yield return new ChartText(ChartElement.Title, -1, -1, ChartTitleText(cChart.Element(NsC + "title")));
        var plotArea = cChart.Element(NsC + "plotArea");
        if (plotArea == null) yield break;
        // Only direct children of plotArea that are axes are checked for titles.
        foreach (var axis in plotArea.Elements())
        {
            if (axis.Name.LocalName is "catAx" or "valAx" or "dateAx" or "serAx")
                yield return new ChartText(ChartElement.AxisTitle, -1, -1, ChartTitleText(axis.Element(NsC + "title")));
        }
        int seriesIndex = 0;
        var seenCategories = new HashSet<string>(StringComparer.Ordinal);
        // Descendants finds series in every chart-type group of the plot area, so seriesIndex
        // counts across groups in document order.
        foreach (var ser in plotArea.Descendants(NsC + "ser"))
        {
            yield return new ChartText(ChartElement.SeriesName, seriesIndex, -1, ChartTitleText(ser));
            // Category data maps to Category; values, scatter X/Y values and bubble sizes all map
            // to Value.
            var holders = new[]
            {
                ("cat", ChartElement.Category), ("val", ChartElement.Value), ("xVal", ChartElement.Value),
                ("yVal", ChartElement.Value), ("bubbleSize", ChartElement.Value)
            };
            foreach (var (name, element) in holders)
            {
                foreach (var holder in ser.Elements(NsC + name))
                {
                    // Shared categories are reported only once per chart.
                    if (element == ChartElement.Category && !seenCategories.Add(ChartCategoryKey(holder))) continue;
                    foreach (var (index, text) in ChartCachePoints(holder))
                        yield return new ChartText(element, seriesIndex, index, text);
                }
            }
            // Only data labels with rich text are reported; the point index comes from c:idx, or
            // -1 when it is missing.
            foreach (var label in ser.Elements(NsC + "dLbls").Elements(NsC + "dLbl"))
            {
                if (label.Element(NsC + "tx")?.Element(NsC + "rich") is { } rich)
                    yield return new ChartText(ChartElement.DataLabel, seriesIndex, ChartIntVal(label.Element(NsC + "idx")), RichText(rich));
            }
            seriesIndex++;
        }
    }

    private static void AddChartLine(List<DocLine> lines, string text,
        ChartElement element, int chartNo, int order, DocAnchorUnit anchorUnit,
        int seriesIndex, int pointIndex)
    {
        // Whitespace-only texts, including empty titles, are dropped here.
        if (text.Trim().Length == 0) return;
        // The location label is built from the localized chart format, using the chart number and
        // the element's label.
        string loc = string.Format(LocaleManager.Get("LocChart"), chartNo, ChartElementLabel.Get(element));
        AddLines(lines, text, loc, order, true, false, -1, DocPartKind.Body, chartNo, 0, 0, anchorUnit,
            null, false, true, true, element, seriesIndex, pointIndex);
    }

    private static string ChartTitleText(XElement? owner)
    {
        var tx = owner?.Element(NsC + "tx");
        // A rich title wins over a literal v value, which wins over cached reference points joined
        // with newlines. The same logic reads series names from c:ser/c:tx.
        if (tx == null) return string.Empty; // c:autoTitleDeleted or no explicit text
        if (tx.Element(NsC + "rich") is { } rich) return RichText(rich);
        if (tx.Element(NsC + "v") is { } v) return v.Value;
        return string.Join("\n", ChartCachePoints(tx).Select(p => p.Text));
    }

    private static string ChartCategoryKey(XElement holder)
    {
        // Takes the c:f of the first child that has one, e.g. in strRef or numRef.
        var formula = holder.Elements().Select(e => e.Element(NsC + "f")).FirstOrDefault(e => e != null);
        // The f: and v: prefixes keep a formula key from ever equalling a value-based key.
        if (formula is { Value.Length: > 0 }) return "f:" + formula.Value;
        return "v:" + string.Join("\u001F", ChartCachePoints(holder).Select(p => p.Index + "=" + p.Text));
    }

    // strCache/numCache point values reachable through the element's own
    // strRef/numRef or literal children (idx == -1 when missing or invalid).
    private static IEnumerable<(int Index, string Text)> ChartCachePoints(XElement holder)
    {
        foreach (var e in holder.Elements())
        {
            // Reference children expose their cache, literal children are their own cache, and any
            // other child yields nothing.
            XElement? cache = e.Name.LocalName switch
            {
                "strRef" => e.Element(NsC + "strCache"),
                "numRef" => e.Element(NsC + "numCache"),
                "strLit" or "numLit" => e,
                _ => null
            };
            if (cache == null) continue;
            foreach (var pt in cache.Elements(NsC + "pt"))
                if (pt.Element(NsC + "v") is { } v)
                    yield return (int.TryParse((string?)pt.Attribute("idx"),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx) ? idx : -1, v.Value);
        }
    }

    // c:rich / a:p runs and breaks joined as display text.
    private static string RichText(XElement rich)
    {
        var sb = new StringBuilder();
        foreach (var p in rich.Elements(NsA + "p"))
        {
            // Each paragraph after the first starts on a new line, and a:br inside a paragraph
            // also adds a newline.
            if (sb.Length > 0) sb.Append('\n');
            foreach (var e in p.Descendants())
            {
                if (e.Name == NsA + "t") sb.Append(e.Value);
                else if (e.Name == NsA + "br") sb.Append('\n');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns -1 when the element or its val attribute is missing or not an integer.
    /// </summary>
    private static int ChartIntVal(XElement? el)
        => int.TryParse((string?)el?.Attribute("val"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : -1;

    // ---- Document properties -------------------
    private static void ExtractDocProps(ZipArchive zip, List<DocLine> lines)
    {
        string loc = LocaleManager.Get("LocProperty");
        // Each property value becomes a line whose location label includes the property's display
        // name.
        foreach (var e in DocProps.Read(zip))
            AddLines(lines, e.Value, string.Format(loc, e.DisplayName), 0, false, false, -1, DocPartKind.Property,
                -1, 0, 0, DocAnchorUnit.None, null, false, true, false);
    }

    // ---- Shared OOXML helpers --------------------------------
    private static XDocument? LoadPart(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(path);
        // Returns null when the package has no entry at that path; the entry stream is disposed
        // once the XML has been loaded.
        if (entry == null) return null;
        using var s = entry.Open();
        return SafeXml.Load(s);
    }


    // Part paths referenced by a part for the given relationship type
    // suffix(es), e.g. "/notesSlide", "/slideLayout", "/slideMaster".
    // The relationships part is _rels/<name>.rels in the part's folder.
    private static List<string> ResolvePptParts(ZipArchive zip, string slidePath, params string[] typeSuffixes)
    {
        var result = new List<string>();
        int i = slidePath.LastIndexOf('/');
        string dir = i >= 0 ? slidePath[..i] : string.Empty;
        string file = i >= 0 ? slidePath[(i + 1)..] : slidePath;
        // Example: ppt/slides/slide3.xml gives ppt/slides/_rels/slide3.xml.rels, and
        // ppt/presentation.xml gives ppt/_rels/presentation.xml.rels.
        string relsPath = (dir.Length > 0 ? dir + "/" : string.Empty) + "_rels/" + file + ".rels";
        var entry = zip.GetEntry(relsPath);
        // A part with no relationships part resolves to an empty list.
        if (entry == null) return result;
        using var s = entry.Open();
        foreach (var rel in SafeXml.Load(s).Descendants())
        {
            if (rel.Name.LocalName != "Relationship") continue;
            string type = (string?)rel.Attribute("Type") ?? string.Empty;
            string? target = (string?)rel.Attribute("Target");
            // Relationship types are matched by a case-insensitive suffix, so any namespace prefix
            // before the given suffix is accepted.
            if (target == null || !typeSuffixes.Any(t => type.EndsWith(t, StringComparison.OrdinalIgnoreCase))) continue;
            // Targets are resolved against the source part's folder, not the package root.
            result.Add(ResolveZipRelative(dir, target));
        }
        return result;
    }

    // Speaker notes for one slide, skipping shapes whose placeholder type is
    // in PptNonNotesPlaceholders, followed by the notes' hyperlink targets.
    private static void ExtractPptNotesPart(ZipArchive zip, string partPath, int slideNum,
        List<DocLine> lines, SearchScope scope)
    {
        var doc = LoadPart(zip, partPath);
        if (doc == null) return;
        if (scope.Has(SearchContentKind.SpeakerNotes)) foreach (var sp in doc.Descendants(NsP + "sp"))
        {
            // The placeholder type is taken from the first p:ph inside the shape; shapes with no
            // placeholder or no type attribute are kept.
            string? phType = (string?)sp.Descendants(NsP + "ph").FirstOrDefault()?.Attribute("type");
            if (phType != null && PptNonNotesPlaceholders.Contains(phType)) continue;
            foreach (var p in sp.Descendants(NsA + "p"))
            {
                // Each a:p is one call to AddLines, with its a:t runs joined without separators.
                var sb = new StringBuilder();
                foreach (var t in p.Descendants(NsA + "t")) sb.Append(t.Value);
                AddLines(lines, sb.ToString(), LocaleManager.Get("LocNotes"), slideNum, false, false, -1, DocPartKind.Notes,
                    -1, 0, 0, DocAnchorUnit.Slide, null, false, false, false);
            }
        }
        // Link extraction depends only on LinkUrls, so links are listed even when speaker notes
        // are out of scope.
        if (!scope.Has(SearchContentKind.LinkUrls)) return;
        // Hyperlink targets are reported once per distinct external URL.
        var links = new PptLinkCounter();
        CollectPptLinks(doc, links);
        AddPptLinkLines(zip, partPath, slideNum, links, LocaleManager.Get("LocNotes"), DocPartKind.Notes, lines);
    }

    // Hyperlink ids on runs and fields (from their a:rPr), counting a link
    // spread over consecutive runs of one paragraph once, and on shape
    // properties (cNvPr).
    private static void CollectPptLinks(XDocument doc, PptLinkCounter links)
    {
        string? lastRid = null;
        foreach (var el in doc.Descendants())
        {
            bool isA = el.Name.Namespace == NsA;
            switch (el.Name.LocalName)
            {
                // Each DrawingML paragraph resets the run, so a link that goes on into the next
                // paragraph is counted again there.
                case "p" when isA: lastRid = null; break;
                case "r" or "fld" when isA:
                    string? rid = HyperlinkRid(el.Element(NsA + "rPr"));
                    // A run without a link breaks the sequence: rId2, rId2, no link, rId2 adds
                    // rId2 twice.
                    if (rid == null) { lastRid = null; continue; }
                    // lastRid is updated on every linked run, whether or not a link was added.
                    if (rid != lastRid) links.Add(rid); lastRid = rid;
                    break;
                // cNvPr is matched in any namespace, and each shape-level link is counted once per
                // element.
                case "cNvPr" when HyperlinkRid(el) is { } shapeRid: links.Add(shapeRid); break;
            }
        }
    }

    // Targets of this part's own external hyperlink relationships, keyed by
    // relationship Id.
    private static Dictionary<string, string> LoadPptHyperlinks(ZipArchive zip, string partPath)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        int i = partPath.LastIndexOf('/');
        string dir = i >= 0 ? partPath[..i] : string.Empty;
        string file = i >= 0 ? partPath[(i + 1)..] : partPath;
        var entry = zip.GetEntry((dir.Length > 0 ? dir + "/" : string.Empty) + "_rels/" + file + ".rels");
        if (entry == null) return map;
        using var s = entry.Open();
        foreach (var rel in SafeXml.Load(s).Descendants())
        {
            if (rel.Name.LocalName != "Relationship") continue;
            // Only hyperlink relationships whose TargetMode is External are kept, so links to
            // other slides in the deck never appear.
            if (!((string?)rel.Attribute("Type") ?? string.Empty).EndsWith("/hyperlink", StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals((string?)rel.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase)) continue;
            string? id = (string?)rel.Attribute("Id"), target = (string?)rel.Attribute("Target");
            // Ids with blank targets are dropped, a later duplicate Id overwrites the earlier one,
            // and targets are stored trimmed.
            if (id != null && !string.IsNullOrWhiteSpace(target)) map[id] = target.Trim();
        }
        return map;
    }

    // One line per distinct link target, with the occurrence count when it
    // appears more than once.
    private static void AddPptLinkLines(ZipArchive zip, string partPath, int slideNum,
        PptLinkCounter links, string baseLoc, DocPartKind part, List<DocLine> lines)
    {
        // The relationships part is read only when at least one link id was collected.
        if (links.IsEmpty) return;
        var hyperlinks = LoadPptHyperlinks(zip, partPath);
        if (hyperlinks.Count == 0) return;
        string linkFmt = LocaleManager.Get("LocLink");
        string noLocLabel = LocaleManager.Get("LocLinkNoLoc");
        string occFmt = LocaleManager.Get("LocOccurrences");
        var totals = new Dictionary<string, int>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var (rid, n) in links.Items)
        {
            // Ids with no external target are skipped. Counts are summed per target, so rId3 seen
            // twice and rId5 seen once, both pointing to the same URL, give one line with 3
            // occurrences.
            if (!hyperlinks.TryGetValue(rid, out string? target)) continue;
            // order keeps the first-seen order of targets, since a Dictionary gives no ordering to
            // rely on.
            if (!totals.ContainsKey(target)) { totals[target] = 0; order.Add(target); }
            totals[target] += n;
        }
        foreach (var target in order)
        {
            // An empty base location uses the stand-alone no-location label; otherwise the base is
            // placed into the link format.
            string loc = baseLoc.Length == 0 ? noLocLabel : string.Format(linkFmt, baseLoc);
            if (totals[target] > 1) loc += string.Format(occFmt, totals[target]);
            AddLines(lines, target, loc, slideNum, false, false, -1, part, -1, 0, 0, DocAnchorUnit.Slide,
                null, false, true, false, ChartElement.None, -1, -1, false, "", WordRevisionKind.None,
                false, false, null, SearchContentKind.LinkUrls);
        }
    }

    // Slide sections (ppt/presentation.xml p14:section).
    private static void ExtractPptSections(ZipArchive zip, List<DocLine> lines)
    {
        var presentation = LoadPart(zip, "ppt/presentation.xml");
        if (presentation?.Root == null) return;
        // Slide numbers come from the slide order when it is known, then from SlideNumber on the
        // target, then from the slide's position in sldIdLst.
        var slideOrder = LoadPptSlideOrder(zip);
        var map = new Dictionary<string, int>(StringComparer.Ordinal); // slide id -> slide number
        var rels = LoadRelationships(zip, "ppt/_rels/presentation.xml.rels", "ppt");
        int idx = 0;
        foreach (var sldId in presentation.Root.Element(NsP + "sldIdLst")?.Elements(NsP + "sldId") ?? Enumerable.Empty<XElement>())
        {
            idx++;
            // Slide ids are stored trimmed, and the section references below are trimmed too, so
            // stray whitespace does not stop a match.
            string? id = ((string?)sldId.Attribute("id"))?.Trim();
            if (id == null) continue;
            string? rId = (string?)sldId.Attribute(NsR + "id");
            int number = -1;
            if (rId != null && rels.TryGetValue(rId, out string? sldTarget))
                number = slideOrder != null && slideOrder.TryGetValue(sldTarget, out int orderNo)
                    ? orderNo : SlideNumber(sldTarget);
            // A number that is not positive falls back to the 1-based position in sldIdLst.
            map[id] = number > 0 ? number : idx;
        }
        string loc = LocaleManager.Get("LocSection");
        foreach (var section in presentation.Descendants(NsP14 + "section"))
        {
            string? name = (string?)section.Attribute("name");
            // Sections without a name are skipped.
            if (string.IsNullOrWhiteSpace(name)) continue;
            string? refId = ((string?)section.Element(NsP14 + "sldIdLst")?.Elements(NsP14 + "sldId").FirstOrDefault()?.Attribute("id"))?.Trim();
            // A section points to its first slide; an empty section or an unknown id gives slide 0
            // and no slide anchor.
            int slide = refId != null && map.TryGetValue(refId, out int n) ? n : 0;
            AddLines(lines, name, loc, slide, false, false, -1, DocPartKind.Body, -1, 0, 0,
                slide > 0 ? DocAnchorUnit.Slide : DocAnchorUnit.None, null, false, true, false,
                ChartElement.None, -1, -1, false, "", WordRevisionKind.None, false, false, null,
                SearchContentKind.SectionNames);
        }
    }

    // Every slide master, each followed by its layouts.
    private static void ExtractPptMasterLayouts(ZipArchive zip, List<DocLine> lines)
    {
        string loc = LocaleManager.Get("LocSlideMaster");
        string locLayout = LocaleManager.Get("LocSlideLayout");
        // Part paths are compared case-insensitively, so a layout shared by several masters, or a
        // master listed twice, is emitted only once.
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Masters come from presentation.xml's relationships, and layouts from each master's own
        // relationships.
        foreach (var master in ResolvePptParts(zip, "ppt/presentation.xml", "/slideMaster"))
        {
            if (!done.Add(master)) continue;
            AddPptTemplateLines(zip, master, loc, lines);
            foreach (var layout in ResolvePptParts(zip, master, "/slideLayout"))
                if (done.Add(layout)) AddPptTemplateLines(zip, layout, locLayout, lines);
        }
    }
}
