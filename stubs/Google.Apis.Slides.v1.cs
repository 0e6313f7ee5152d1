// Stand-in for the NuGet package Google.Apis.Slides.v1 (Google Slides API client), which is not served here.
// Only what Crimdio calls: SlidesService.Presentations.Get and the Data classes GoogleSlidesSearcher reads.
// Built on the served Google.Apis core, so a request goes over HTTP and its JSON (camelCase, as Google's
// REST API names it) is read by the core's Newtonsoft serializer.
#nullable disable
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Slides.v1
{
    /// <summary>Slides API v1 (slides.googleapis.com).</summary>
    public class SlidesService : BaseClientService
    {
        public SlidesService(Initializer initializer) : base(initializer)
        {
            Presentations = new PresentationsResource(this);
        }

        public override string Name => "slides";
        public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://slides.googleapis.com/");
        public override string BasePath => "";
        public override IList<string> Features => new string[0];

        public PresentationsResource Presentations { get; }
    }

    /// <summary>The "presentations" collection.</summary>
    public class PresentationsResource
    {
        /// <summary>
        /// Only Get is offered here; the public resource also has Create, BatchUpdate and a Pages
        /// sub-resource.
        /// </summary>
        private readonly IClientService _service;

        public PresentationsResource(IClientService service) => _service = service;

        /// <summary>GET v1/presentations/{presentationId}.</summary>
        public GetRequest Get(string presentationId) => new GetRequest(_service, presentationId);

        public class GetRequest : ClientServiceRequest<Data.Presentation>
        {
            public GetRequest(IClientService service, string presentationId) : base(service)
            {
                PresentationId = presentationId;
                InitParameters();
            }

            [RequestParameter("presentationId", RequestParameterType.Path)]
            public string PresentationId { get; private set; }

            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "v1/presentations/{presentationId}";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("presentationId", new Parameter { Name = "presentationId", IsRequired = true, ParameterType = "path" });
            }
        }
    }
}

namespace Google.Apis.Slides.v1.Data
{
    /// <summary>
    /// Only Slides is mapped; the public class also carries the presentation's id, title, page
    /// size, layouts, masters and notes master, which are dropped here when the JSON is read.
    /// </summary>
    public class Presentation
    {
        [JsonProperty("slides")] public IList<Page> Slides { get; set; }
    }

    /// <summary>
    /// The public Page also has its page type, revision id, page properties and layout, master and
    /// notes properties; those JSON fields are dropped here.
    /// </summary>
    public class Page
    {
        [JsonProperty("objectId")] public string ObjectId { get; set; }
        [JsonProperty("pageElements")] public IList<PageElement> PageElements { get; set; }
        [JsonProperty("slideProperties")] public SlideProperties SlideProperties { get; set; }
    }

    public class SlideProperties
    {
        [JsonProperty("isSkipped")] public bool? IsSkipped { get; set; }
        [JsonProperty("notesPage")] public Page NotesPage { get; set; }
    }

    public class PageElement
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("shape")] public Shape Shape { get; set; }
        [JsonProperty("image")] public Image Image { get; set; }
        [JsonProperty("line")] public Line Line { get; set; }
        [JsonProperty("table")] public Table Table { get; set; }
        [JsonProperty("wordArt")] public WordArt WordArt { get; set; }
        [JsonProperty("elementGroup")] public Group ElementGroup { get; set; }
    }

    public class Shape
    {
        [JsonProperty("text")] public TextContent Text { get; set; }
        [JsonProperty("placeholder")] public Placeholder Placeholder { get; set; }
        [JsonProperty("shapeProperties")] public ShapeProperties ShapeProperties { get; set; }
    }

    public class Placeholder
    {
        /// <summary>TITLE, BODY, CENTERED_TITLE, SUBTITLE, SLIDE_IMAGE, SLIDE_NUMBER, ...</summary>
        [JsonProperty("type")] public string Type { get; set; }
    }

    public class ShapeProperties
    {
        [JsonProperty("link")] public Link Link { get; set; }
    }

    public class Image
    {
        [JsonProperty("imageProperties")] public ImageProperties ImageProperties { get; set; }
    }

    public class ImageProperties
    {
        [JsonProperty("link")] public Link Link { get; set; }
    }

    public class Line
    {
        [JsonProperty("lineProperties")] public LineProperties LineProperties { get; set; }
    }

    public class LineProperties
    {
        [JsonProperty("link")] public Link Link { get; set; }
    }

    public class Link
    {
        [JsonProperty("url")] public string Url { get; set; }
    }

    public class WordArt
    {
        [JsonProperty("renderedText")] public string RenderedText { get; set; }
    }

    public class Group
    {
        [JsonProperty("children")] public IList<PageElement> Children { get; set; }
    }

    public class TextContent
    {
        [JsonProperty("textElements")] public IList<TextElement> TextElements { get; set; }
    }

    public class TextElement
    {
        [JsonProperty("textRun")] public TextRun TextRun { get; set; }
    }

    public class TextRun
    {
        [JsonProperty("content")] public string Content { get; set; }
        [JsonProperty("style")] public TextStyle Style { get; set; }
    }

    public class TextStyle
    {
        [JsonProperty("link")] public Link Link { get; set; }
    }

    public class Table
    {
        [JsonProperty("tableRows")] public IList<TableRow> TableRows { get; set; }
    }

    public class TableRow
    {
        [JsonProperty("tableCells")] public IList<TableCell> TableCells { get; set; }
    }

    public class TableCell
    {
        [JsonProperty("location")] public TableCellLocation Location { get; set; }
        [JsonProperty("text")] public TextContent Text { get; set; }
    }

    public class TableCellLocation
    {
        [JsonProperty("rowIndex")] public int? RowIndex { get; set; }
        [JsonProperty("columnIndex")] public int? ColumnIndex { get; set; }
    }
}
