  /*
   * Holds the fixed column layouts for each results grid (image, table, text, document, scan, name
   * and combined "all" results) and the header-key lists used when exporting them, all as static
   * state shared by every MainForm instance. Each ColumnDef pairs a column name with a localizable
   * header key, then a width or a Fill sizing mode, with optional extra values and alignment. The
   * simple mode reuses these tables by naming a subset of combined-result columns and listing
   * content kinds to turn off.
   */
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Drawing;
  using System.Linq;
  using System.Security.Cryptography;
  using System.Text.Json;
  using System.Windows.Forms;
  using Sylavo.Core;
  using Microsoft.Web.WebView2.Core;
  using Microsoft.Web.WebView2.WinForms;
  #pragma warning disable CA2213, CA2217

  namespace Sylavo.UI
  {
      public partial class MainForm : Form
      {
          /// <summary>
          /// Runs after all static field initializers below, which C# executes in textual order.
          /// The combined export keys equal AllColumns' header keys in the same order minus
          /// ColExtension.
          /// </summary>
          static MainForm()
          {
              AllExportHeaderKeys = new[] {
                  "ColFolder", "ColFileName", "ColCreated", "ColModified", "ColPlace", "ColCategory", "ColContent"
              };
          }
  
          /// <summary>
          /// Static, so cached images outlive any single form and are shared between instances.
          /// </summary>
          private static readonly Dictionary<string, Image> _adImageCache = new();
  
          /// <summary>
          /// The four keys that identify a hit's file; ImageExportHeaderKeys builds on them, so
          /// this field must stay declared above it.
          /// </summary>
          private static readonly string[] IdentityHeaderKeys = { "ColFileName", "ColFolder", "ColCreated", "ColModified" };
          /// <summary>
          /// Matches NameColumns' header keys exactly and in the same order, so an export follows
          /// the grid's layout.
          /// </summary>
          private static readonly string[] NameExportHeaderKeys = { "ColFolder", "ColName", "ScanColKind", "ColExtension", "ColCreated", "ColModified" };
          /// <summary>
          /// Fill with a null width makes the content column absorb leftover grid width instead of
          /// taking a fixed size.
          /// </summary>
          private static readonly ColumnDef[] ImageColumns = new[] {
              new ColumnDef("IFolder",   "ColFolder",     AdBannerHeightMax),
              new ColumnDef("IFile",     "ColFileName",   200),
              new ColumnDef("IExt",      "ColExtension",  70),
              new ColumnDef("ICreated",  "ColCreated",    DateColumnWidthDate),
              new ColumnDef("IModified", "ColModified",   DateColumnWidthDate),
              new ColumnDef("IText",     "ColContent",    null, DataGridViewAutoSizeColumnMode.Fill, 150)
          };
          /// <summary>
          /// Yields ColFileName, ColFolder, ColCreated, ColModified, ColContent: five keys that
          /// drop the extension and put the file name before the folder, unlike the grid order
          /// above.
          /// </summary>
          private static readonly string[] ImageExportHeaderKeys = IdentityHeaderKeys.Concat(new[] {
              "ColContent"
          }).ToArray();
  
          /// <summary>
          /// Keyed by Font so combo-box measurements are computed once per font and reused across
          /// forms.
          /// </summary>
          private static readonly Dictionary<Font, ComboMetrics> _comboMetricsCache = new();
          /// <summary>
          /// Opaque gold (alpha 255) used for favorite stars.
          /// </summary>
          private static readonly Color FavoriteStarColor = Color.FromArgb(228, 170, 40);
          /// <summary>
          /// Unlike the other grids, names here carry no one-letter prefix, and the formatted value
          /// is the Fill column while the raw value keeps a fixed width.
          /// </summary>
          private static readonly ColumnDef[] TableColumns = new[] {
              new ColumnDef("FileName",    "ColFileName",     200),
              new ColumnDef("Ext",         "ColExtension",    70),
              new ColumnDef("Folder",      "ColFolder",       AdBannerHeightMax),
              new ColumnDef("Sheet",       "ColSheet",        DateColumnWidthDateTime),
              new ColumnDef("Cell",        "ColCell",         84),
              new ColumnDef("Category",    "ColCategory",     110),
              new ColumnDef("Type",        "ColType",         70),
              new ColumnDef("ValueFmt",    "ColValueFmt",     null, DataGridViewAutoSizeColumnMode.Fill, 150),
              new ColumnDef("ValueRaw",    "ColValueRaw",     150),
              new ColumnDef("Created",     "ColCreated",      DateColumnWidthDate),
              new ColumnDef("Modified",    "ColModified",     DateColumnWidthDate)
          };
          /// <summary>
          /// Line number and character position are right-aligned like numbers; the line text fills
          /// the remaining width.
          /// </summary>
          private static readonly ColumnDef[] TextColumns = new[] {
              new ColumnDef("TFile",     "ColFileName",    200),
              new ColumnDef("TExt",      "ColExtension",   70),
              new ColumnDef("TFolder",   "ColFolder",      AdBannerHeightMax),
              new ColumnDef("TLine",     "ColLineNo",      70, null, null, DataGridViewContentAlignment.MiddleRight),
              new ColumnDef("TCol",      "ColCharPos",     70, null, null, DataGridViewContentAlignment.MiddleRight),
              new ColumnDef("TText",     "ColLineText",    null, DataGridViewAutoSizeColumnMode.Fill),
              new ColumnDef("TCreated",  "ColCreated",     DateColumnWidthDate),
              new ColumnDef("TModified", "ColModified",    DateColumnWidthDate)
          };
          /// <summary>
          /// The text column passes only Fill, with no extra sizing value after it, unlike the
          /// image and combined content columns.
          /// </summary>
          private static readonly ColumnDef[] DocColumns = new[] {
              new ColumnDef("DFile",     "ColFileName",    200),
              new ColumnDef("DExt",      "ColExtension",   70),
              new ColumnDef("DFolder",   "ColFolder",      AdBannerHeightMax),
              new ColumnDef("DPage",     "ColDocPage",     100),
              new ColumnDef("DLoc",      "ColDocLocation", 110),
              new ColumnDef("DText",     "ColDocText",     null, DataGridViewAutoSizeColumnMode.Fill),
              new ColumnDef("DCreated",  "ColCreated",     DateColumnWidthDate),
              new ColumnDef("DModified", "ColModified",    DateColumnWidthDate)
          };
          /// <summary>
          /// The hit count is right-aligned, and the note column fills the leftover width.
          /// </summary>
          private static readonly ColumnDef[] ScanColumns = new[] {
              new ColumnDef("SFolder",   "ColFolder",     AdBannerHeightMax),
              new ColumnDef("SFile",     "ScanColFile",   240),
              new ColumnDef("SHits",     "ScanColHits",   DateColumnWidthDate, null, null, DataGridViewContentAlignment.MiddleRight),
              new ColumnDef("SKind",     "ScanColKind",   OcrProgressMinWidthLogical),
              new ColumnDef("SNote",     "ScanColNote",   null, DataGridViewAutoSizeColumnMode.Fill, AdBannerHeightMax),
              new ColumnDef("SCreated",  "ColCreated",    DateColumnWidthDate),
              new ColumnDef("SModified", "ColModified",   DateColumnWidthDate)
          };
          /// <summary>
          /// Name results have no content column, so every column has a fixed width.
          /// </summary>
          private static readonly ColumnDef[] NameColumns = new[] {
              new ColumnDef("NFolder",   "ColFolder",     AdBannerHeightMax),
              new ColumnDef("NName",     "ColName",       220),
              new ColumnDef("NKind",     "ScanColKind",   DateColumnWidthDate),
              new ColumnDef("NExt",      "ColExtension",  70),
              new ColumnDef("NCreated",  "ColCreated",    DateColumnWidthDate),
              new ColumnDef("NModified", "ColModified",   DateColumnWidthDate)
          };
          /// <summary>
          /// The superset layout, with eight columns. Place and Category sit between the dates and
          /// the content column, which fills the remaining width.
          /// </summary>
          private static readonly ColumnDef[] AllColumns = new[] {
              new ColumnDef("AFolder",    "ColFolder",     AdBannerHeightMax),
              new ColumnDef("AFile",      "ColFileName",   200),
              new ColumnDef("AExt",       "ColExtension",  70),
              new ColumnDef("ACreated",   "ColCreated",    DateColumnWidthDate),
              new ColumnDef("AModified",  "ColModified",   DateColumnWidthDate),
              new ColumnDef("APlace",     "ColPlace",      150),
              new ColumnDef("ACategory",  "ColCategory",   DateColumnWidthDateTime),
              new ColumnDef("AContent",   "ColContent",    null, DataGridViewAutoSizeColumnMode.Fill, 150)
          };
          /// <summary>
          /// Column names, not header keys, from AllColumns that simple mode keeps: four of eight,
          /// hiding extension, both dates and category.
          /// </summary>
          private static readonly string[] SimpleAllColumns = new[] {
              "AFolder", "AFile", "APlace", "AContent"
          };
          /// <summary>
          /// Twenty-one content kinds that simple mode excludes from searching.
          /// </summary>
          private static readonly SearchContentKind[] SimpleDisabledKinds = new[] {
              SearchContentKind.Revisions, SearchContentKind.Ruby,
              SearchContentKind.PrintHeaderFooter, SearchContentKind.AltText,
              SearchContentKind.CommentAuthor, SearchContentKind.CellFormula,
              SearchContentKind.ConditionalFormat, SearchContentKind.TableCalcColumn,
              SearchContentKind.DocProperties, SearchContentKind.PivotSlicerTable,
              SearchContentKind.ExternalLinks, SearchContentKind.SectionNames,
              SearchContentKind.LinkUrls, SearchContentKind.SmartChips,
              SearchContentKind.MasterLayout, SearchContentKind.ParagraphSideText,
              SearchContentKind.DataValidation, SearchContentKind.DefinedNames,
              SearchContentKind.HiddenText, SearchContentKind.InvisibleText,
              SearchContentKind.ImageText
          };
          /// <summary>
          /// Must stay below SimpleDisabledKinds, since initializers run in order. Maps each kind
          /// to its string key through SearchContentKinds.Key, keeping the same order and count.
          /// </summary>
          private static readonly string[] SimpleDisabledContents =
              SimpleDisabledKinds.Select(SearchContentKinds.Key).ToArray();
      }
  }
