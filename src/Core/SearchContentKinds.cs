/*
 * Single table of search content kinds, each with its group and a short id. Key joins the group id
 * and the kind id as "group|id", and TryParse reverses that through a dictionary built from the
 * same table. GroupOf and Key index the table by the enum value, so the rows must stay in enum
 * order. All and InGroup return kinds in table order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sylavo.Core
{
    /// <summary>
    /// 探索対象の内容種別。増減の変更点は<b>この表の1か所だけ</b>。
    /// </summary>
    public static class SearchContentKinds
    {
        // キーから種別を引くための逆引き（二重管理を避け、表から生成する）
        private static Dictionary<string, SearchContentKind> BuildByKey()
        {
            // ToDictionary throws on a repeated key (case is ignored), so every group|id pair in
            // the table must be unique.
            var d = Table.ToDictionary(t => Key(t.Kind), t => t.Kind, StringComparer.OrdinalIgnoreCase);
            // This extra key lets "body|hiddenText" parse as HiddenText, even though
            // Key(HiddenText) yields "hidden|hiddenText".
            d["body|hiddenText"] = SearchContentKind.HiddenText;
            return d;
        }

        /// <summary>並びは SearchContentKind の値の順（Table[(int)kind] で引くため）。</summary>
        private static readonly (SearchContentKind Kind, SearchContentGroup Group, string Id)[] Table =
        {
            (SearchContentKind.CellValue, SearchContentGroup.Body, "cellValue"),
            (SearchContentKind.BodyText, SearchContentGroup.Body, "bodyText"),
            (SearchContentKind.Revisions, SearchContentGroup.Body, "revisions"),
            (SearchContentKind.Ruby, SearchContentGroup.Body, "ruby"),
            (SearchContentKind.SpeakerNotes, SearchContentGroup.Body, "speakerNotes"),
            (SearchContentKind.HeaderFooter, SearchContentGroup.Body, "headerFooter"),
            (SearchContentKind.Footnotes, SearchContentGroup.Body, "footnotes"),
            (SearchContentKind.PrintHeaderFooter, SearchContentGroup.Body, "printHeaderFooter"),
            (SearchContentKind.Shapes, SearchContentGroup.Shapes, "shapes"),
            (SearchContentKind.SmartArt, SearchContentGroup.Shapes, "smartArt"),
            (SearchContentKind.ChartText, SearchContentGroup.Shapes, "chartText"),
            (SearchContentKind.AltText, SearchContentGroup.Shapes, "altText"),
            (SearchContentKind.Notes, SearchContentGroup.Comments, "notes"),
            (SearchContentKind.Comments, SearchContentGroup.Comments, "comments"),
            (SearchContentKind.CommentAuthor, SearchContentGroup.Comments, "commentAuthor"),
            (SearchContentKind.CellFormula, SearchContentGroup.Formulas, "cellFormula"),
            (SearchContentKind.ConditionalFormat, SearchContentGroup.Formulas, "conditionalFormat"),
            (SearchContentKind.TableCalcColumn, SearchContentGroup.Formulas, "tableCalcColumn"),
            (SearchContentKind.DocProperties, SearchContentGroup.Others, "docProperties"),
            (SearchContentKind.PivotSlicerTable, SearchContentGroup.Others, "pivotSlicerTable"),
            (SearchContentKind.ExternalLinks, SearchContentGroup.Others, "externalLinks"),
            (SearchContentKind.SheetNames, SearchContentGroup.Others, "sheetNames"),
            (SearchContentKind.SectionNames, SearchContentGroup.Others, "sectionNames"),
            (SearchContentKind.LinkUrls, SearchContentGroup.Others, "linkUrls"),
            (SearchContentKind.SmartChips, SearchContentGroup.Others, "smartChips"),
            (SearchContentKind.MasterLayout, SearchContentGroup.Others, "masterLayout"),
            (SearchContentKind.ParagraphSideText, SearchContentGroup.Others, "paragraphSideText"),
            (SearchContentKind.DataValidation, SearchContentGroup.Others, "dataValidation"),
            (SearchContentKind.DefinedNames, SearchContentGroup.Others, "definedNames"),
            (SearchContentKind.HiddenCells, SearchContentGroup.Hidden, "hiddenCells"),
            (SearchContentKind.HiddenSheets, SearchContentGroup.Hidden, "hiddenSheets"),
            (SearchContentKind.HiddenSlides, SearchContentGroup.Hidden, "hiddenSlides"),
            (SearchContentKind.HiddenShapes, SearchContentGroup.Hidden, "hiddenShapes"),
            (SearchContentKind.HiddenText, SearchContentGroup.Hidden, "hiddenText"),
            (SearchContentKind.InvisibleText, SearchContentGroup.Hidden, "invisibleText"),
            (SearchContentKind.FormControls, SearchContentGroup.Others, "formControls"),
            (SearchContentKind.PdfBookmarks, SearchContentGroup.Others, "pdfBookmarks"),
            (SearchContentKind.ImageText, SearchContentGroup.Shapes, "imageText"),
        };

        /// <summary>
        /// Static initializers run in textual order, and BuildByKey reads Table, so this field must
        /// stay below Table or it would see null.
        /// </summary>
        private static readonly Dictionary<string, SearchContentKind> ByKey = BuildByKey();

        public static IReadOnlyList<SearchContentKind> All { get; } =
            Table.Select(t => t.Kind).ToArray();

        /// <summary>
        /// A kind whose integer value falls outside the table throws IndexOutOfRangeException.
        /// </summary>
        public static SearchContentGroup GroupOf(SearchContentKind kind) => Table[(int)kind].Group;

        /// <summary>
        /// Builds a new array on each call, in table order. For example, Hidden gives the six kinds
        /// from HiddenCells to InvisibleText, and Shapes ends with ImageText.
        /// </summary>
        public static IReadOnlyList<SearchContentKind> InGroup(SearchContentGroup group) =>
            Table.Where(t => t.Group == group).Select(t => t.Kind).ToArray();

        /// <summary>
        /// Any group not listed, Others included, maps to "others".
        /// </summary>
        public static string GroupId(SearchContentGroup group) => group switch
        {
            SearchContentGroup.Body => "body",
            SearchContentGroup.Shapes => "shapes",
            SearchContentGroup.Comments => "comments",
            SearchContentGroup.Formulas => "formulas",
            SearchContentGroup.Hidden => "hidden",
            _ => "others",
        };

        /// <summary>グループと種別から成る一意なキー。</summary>
        public static string Key(SearchContentKind kind)
            => GroupId(Table[(int)kind].Group) + "|" + Table[(int)kind].Id;

        /// <summary>
        /// The lookup ignores case; an unknown key returns false, and kind is left as the default
        /// value.
        /// </summary>
        public static bool TryParse(string key, out SearchContentKind kind) => ByKey.TryGetValue(key, out kind);
    }
}
