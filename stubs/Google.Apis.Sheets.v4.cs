// Stand-in for the NuGet package Google.Apis.Sheets.v4 (Google Sheets API client), which is not served here.
// Only what Crimdio calls: SheetsService.Spreadsheets.Get (includeGridData, fields) and the Data classes
// GoogleSheetsSearcher reads. Built on the served Google.Apis core, so a request goes over HTTP and its JSON
// (camelCase, as Google's REST API names it) is read by the core's Newtonsoft serializer.
#nullable disable
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Sheets.v4
{
    /// <summary>Sheets API v4 (sheets.googleapis.com).</summary>
    public class SheetsService : BaseClientService
    {
        public SheetsService(Initializer initializer) : base(initializer)
        {
            Spreadsheets = new SpreadsheetsResource(this);
        }

        public override string Name => "sheets";
        public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://sheets.googleapis.com/");
        public override string BasePath => "";
        public override IList<string> Features => new string[0];

        public SpreadsheetsResource Spreadsheets { get; }
    }

    /// <summary>The "spreadsheets" collection.</summary>
    public class SpreadsheetsResource
    {
        private readonly IClientService _service;

        /// <summary>
        /// The real SpreadsheetsResource also has Create, BatchUpdate, GetByDataFilter and the
        /// Values, Sheets and DeveloperMetadata sub-resources; this stub has only Get.
        /// </summary>
        public SpreadsheetsResource(IClientService service) => _service = service;

        /// <summary>GET v4/spreadsheets/{spreadsheetId}.</summary>
        public GetRequest Get(string spreadsheetId) => new GetRequest(_service, spreadsheetId);

        public class GetRequest : ClientServiceRequest<Data.Spreadsheet>
        {
            public GetRequest(IClientService service, string spreadsheetId) : base(service)
            {
                SpreadsheetId = spreadsheetId;
                InitParameters();
            }

            [RequestParameter("spreadsheetId", RequestParameterType.Path)]
            public string SpreadsheetId { get; private set; }

            /// <summary>When true the cell data (<c>sheets.data</c>) comes back as well.</summary>
            [RequestParameter("includeGridData", RequestParameterType.Query)]
            public bool? IncludeGridData { get; set; }

            /// <summary>Field mask: which parts of the answer to return.</summary>
            [RequestParameter("fields", RequestParameterType.Query)]
            public string Fields { get; set; }

            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "v4/spreadsheets/{spreadsheetId}";

            /// <summary>
            /// The real request also takes ranges and inherits fields, key and the other standard
            /// parameters from its base request class. Here fields is declared directly and ranges
            /// cannot be sent.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("spreadsheetId", new Parameter { Name = "spreadsheetId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("includeGridData", new Parameter { Name = "includeGridData", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("fields", new Parameter { Name = "fields", IsRequired = false, ParameterType = "query" });
            }
        }
    }
}

namespace Google.Apis.Sheets.v4.Data
{
    public class Spreadsheet
    {
        [JsonProperty("sheets")] public IList<Sheet> Sheets { get; set; }
        [JsonProperty("namedRanges")] public IList<NamedRange> NamedRanges { get; set; }
    }

    /// <summary>
    /// The real Sheet also has merges, bandedRanges, basicFilter, filterViews, row and column
    /// groups and developerMetadata. Under Newtonsoft's default settings those JSON members are
    /// skipped here.
    /// </summary>
    public class Sheet
    {
        [JsonProperty("properties")] public SheetProperties Properties { get; set; }
        [JsonProperty("data")] public IList<GridData> Data { get; set; }
        [JsonProperty("charts")] public IList<EmbeddedChart> Charts { get; set; }
        [JsonProperty("slicers")] public IList<Slicer> Slicers { get; set; }
        [JsonProperty("tables")] public IList<Table> Tables { get; set; }
        [JsonProperty("conditionalFormats")] public IList<ConditionalFormatRule> ConditionalFormats { get; set; }
        [JsonProperty("protectedRanges")] public IList<ProtectedRange> ProtectedRanges { get; set; }
    }

    public class SheetProperties
    {
        [JsonProperty("sheetId")] public int? SheetId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("hidden")] public bool? Hidden { get; set; }
        [JsonProperty("gridProperties")] public GridProperties GridProperties { get; set; }
    }

    public class GridProperties
    {
        [JsonProperty("rowCount")] public int? RowCount { get; set; }
        [JsonProperty("columnCount")] public int? ColumnCount { get; set; }
    }

    public class GridData
    {
        [JsonProperty("startRow")] public int? StartRow { get; set; }
        [JsonProperty("startColumn")] public int? StartColumn { get; set; }
        [JsonProperty("rowData")] public IList<RowData> RowData { get; set; }
        [JsonProperty("rowMetadata")] public IList<DimensionProperties> RowMetadata { get; set; }
        [JsonProperty("columnMetadata")] public IList<DimensionProperties> ColumnMetadata { get; set; }
    }

    public class DimensionProperties
    {
        [JsonProperty("hiddenByUser")] public bool? HiddenByUser { get; set; }
        [JsonProperty("hiddenByFilter")] public bool? HiddenByFilter { get; set; }
    }

    public class RowData
    {
        [JsonProperty("values")] public IList<CellData> Values { get; set; }
    }

    public class CellData
    {
        [JsonProperty("userEnteredValue")] public ExtendedValue UserEnteredValue { get; set; }
        [JsonProperty("effectiveValue")] public ExtendedValue EffectiveValue { get; set; }
        [JsonProperty("formattedValue")] public string FormattedValue { get; set; }
        [JsonProperty("effectiveFormat")] public CellFormat EffectiveFormat { get; set; }
        [JsonProperty("note")] public string Note { get; set; }
        [JsonProperty("hyperlink")] public string Hyperlink { get; set; }
        [JsonProperty("dataValidation")] public DataValidationRule DataValidation { get; set; }
        [JsonProperty("textFormatRuns")] public IList<TextFormatRun> TextFormatRuns { get; set; }
        [JsonProperty("chipRuns")] public IList<ChipRun> ChipRuns { get; set; }
    }

    /// <summary>
    /// The real ExtendedValue also has errorValue, so a cell holding an error deserializes here
    /// with all four properties null.
    /// </summary>
    public class ExtendedValue
    {
        [JsonProperty("numberValue")] public double? NumberValue { get; set; }
        [JsonProperty("stringValue")] public string StringValue { get; set; }
        [JsonProperty("boolValue")] public bool? BoolValue { get; set; }
        [JsonProperty("formulaValue")] public string FormulaValue { get; set; }
    }

    public class CellFormat
    {
        [JsonProperty("numberFormat")] public NumberFormat NumberFormat { get; set; }
    }

    public class NumberFormat
    {
        /// <summary>TEXT, NUMBER, PERCENT, CURRENCY, DATE, TIME, DATE_TIME, SCIENTIFIC.</summary>
        [JsonProperty("type")] public string Type { get; set; }
    }

    public class DataValidationRule
    {
        [JsonProperty("condition")] public BooleanCondition Condition { get; set; }
        [JsonProperty("inputMessage")] public string InputMessage { get; set; }
    }

    /// <summary>
    /// The real BooleanCondition also has type, so here the values arrive without the kind of
    /// condition they belong to.
    /// </summary>
    public class BooleanCondition
    {
        [JsonProperty("values")] public IList<ConditionValue> Values { get; set; }
    }

    public class ConditionValue
    {
        [JsonProperty("userEnteredValue")] public string UserEnteredValue { get; set; }
    }

    /// <summary>
    /// The real TextFormatRun also has startIndex, as does the real ChipRun. Without it, a run's
    /// link is known here but not where in the cell text the run begins.
    /// </summary>
    public class TextFormatRun
    {
        [JsonProperty("format")] public TextFormat Format { get; set; }
    }

    public class TextFormat
    {
        [JsonProperty("link")] public Link Link { get; set; }
    }

    public class Link
    {
        [JsonProperty("uri")] public string Uri { get; set; }
    }

    public class ChipRun
    {
        [JsonProperty("chip")] public Chip Chip { get; set; }
    }

    public class Chip
    {
        [JsonProperty("personProperties")] public PersonProperties PersonProperties { get; set; }
        [JsonProperty("richLinkProperties")] public RichLinkProperties RichLinkProperties { get; set; }
    }

    public class PersonProperties
    {
        [JsonProperty("email")] public string Email { get; set; }
    }

    public class RichLinkProperties
    {
        [JsonProperty("uri")] public string Uri { get; set; }
    }

    public class GridRange
    {
        [JsonProperty("sheetId")] public int? SheetId { get; set; }
        [JsonProperty("startRowIndex")] public int? StartRowIndex { get; set; }
        [JsonProperty("endRowIndex")] public int? EndRowIndex { get; set; }
        [JsonProperty("startColumnIndex")] public int? StartColumnIndex { get; set; }
        [JsonProperty("endColumnIndex")] public int? EndColumnIndex { get; set; }
    }

    public class GridCoordinate
    {
        [JsonProperty("sheetId")] public int? SheetId { get; set; }
        [JsonProperty("rowIndex")] public int? RowIndex { get; set; }
        [JsonProperty("columnIndex")] public int? ColumnIndex { get; set; }
    }

    public class EmbeddedObjectPosition
    {
        [JsonProperty("overlayPosition")] public OverlayPosition OverlayPosition { get; set; }
    }

    public class OverlayPosition
    {
        [JsonProperty("anchorCell")] public GridCoordinate AnchorCell { get; set; }
    }

    public class EmbeddedChart
    {
        [JsonProperty("spec")] public ChartSpec Spec { get; set; }
        [JsonProperty("position")] public EmbeddedObjectPosition Position { get; set; }
    }

    /// <summary>
    /// The real ChartSpec also has pieChart, candlestickChart and other chart kinds. Only
    /// basicChart is mapped, so axis titles of the other kinds are not read.
    /// </summary>
    public class ChartSpec
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("subtitle")] public string Subtitle { get; set; }
        [JsonProperty("altText")] public string AltText { get; set; }
        [JsonProperty("basicChart")] public BasicChartSpec BasicChart { get; set; }
    }

    public class BasicChartSpec
    {
        [JsonProperty("axis")] public IList<BasicChartAxis> Axis { get; set; }
    }

    public class BasicChartAxis
    {
        [JsonProperty("title")] public string Title { get; set; }
    }

    public class Slicer
    {
        [JsonProperty("spec")] public SlicerSpec Spec { get; set; }
        [JsonProperty("position")] public EmbeddedObjectPosition Position { get; set; }
    }

    public class SlicerSpec
    {
        [JsonProperty("title")] public string Title { get; set; }
    }

    public class Table
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("range")] public GridRange Range { get; set; }
        [JsonProperty("columnProperties")] public IList<TableColumnProperties> ColumnProperties { get; set; }
    }

    public class TableColumnProperties
    {
        [JsonProperty("columnName")] public string ColumnName { get; set; }
    }

    public class ConditionalFormatRule
    {
        [JsonProperty("ranges")] public IList<GridRange> Ranges { get; set; }
        [JsonProperty("booleanRule")] public BooleanRule BooleanRule { get; set; }
    }

    public class BooleanRule
    {
        [JsonProperty("condition")] public BooleanCondition Condition { get; set; }
    }

    public class ProtectedRange
    {
        [JsonProperty("range")] public GridRange Range { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
    }

    public class NamedRange
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("range")] public GridRange Range { get; set; }
    }
}
