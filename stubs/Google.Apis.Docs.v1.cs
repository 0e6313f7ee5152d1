// Stand-in for the NuGet package Google.Apis.Docs.v1 (Google Docs API client), which is not served here.
// Only what Crimdio calls: DocsService.Documents.Get and the Data classes GoogleDocsSearcher reads.
// Built on the served Google.Apis core, so a request goes over HTTP and its JSON (camelCase, as Google's
// REST API names it) is read by the core's Newtonsoft serializer.
#nullable disable
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Docs.v1
{
    /// <summary>Docs API v1 (docs.googleapis.com).</summary>
    public class DocsService : BaseClientService
    {
        public DocsService(Initializer initializer) : base(initializer)
        {
            Documents = new DocumentsResource(this);
        }

        public override string Name => "docs";
        public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://docs.googleapis.com/");
        public override string BasePath => "";
        public override IList<string> Features => new string[0];

        public DocumentsResource Documents { get; }
    }

    /// <summary>The "documents" collection.</summary>
    public class DocumentsResource
    {
        private readonly IClientService _service;

        /// <summary>
        /// The real DocumentsResource also offers Create and BatchUpdate; this stub has only Get.
        /// </summary>
        public DocumentsResource(IClientService service) => _service = service;

        /// <summary>GET v1/documents/{documentId}.</summary>
        public GetRequest Get(string documentId) => new GetRequest(_service, documentId);

        public class GetRequest : ClientServiceRequest<Data.Document>
        {
            public GetRequest(IClientService service, string documentId) : base(service)
            {
                DocumentId = documentId;
                InitParameters();
            }

            [RequestParameter("documentId", RequestParameterType.Path)]
            public string DocumentId { get; private set; }

            /// <summary>When true the document's tabs come back in <c>tabs</c>.</summary>
            [RequestParameter("includeTabsContent", RequestParameterType.Query)]
            public bool? IncludeTabsContent { get; set; }

            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "v1/documents/{documentId}";

            /// <summary>
            /// Only documentId and includeTabsContent are registered here. The real request also
            /// takes suggestionsViewMode and, through its base request class, standard query
            /// parameters such as fields and key; none of these can be set here.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("documentId", new Parameter { Name = "documentId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("includeTabsContent", new Parameter { Name = "includeTabsContent", IsRequired = false, ParameterType = "query" });
            }
        }
    }
}

namespace Google.Apis.Docs.v1.Data
{
    /// <summary>
    /// Maps only part of the response: the real Document also has documentId, title, revisionId,
    /// documentStyle, namedStyles, lists and namedRanges. JSON members with no property here are
    /// skipped under Newtonsoft's default settings.
    /// </summary>
    public class Document
    {
        [JsonProperty("tabs")] public IList<Tab> Tabs { get; set; }
        [JsonProperty("body")] public Body Body { get; set; }
        [JsonProperty("headers")] public IDictionary<string, Header> Headers { get; set; }
        [JsonProperty("footers")] public IDictionary<string, Footer> Footers { get; set; }
        [JsonProperty("footnotes")] public IDictionary<string, Footnote> Footnotes { get; set; }
        [JsonProperty("inlineObjects")] public IDictionary<string, InlineObject> InlineObjects { get; set; }
        [JsonProperty("positionedObjects")] public IDictionary<string, PositionedObject> PositionedObjects { get; set; }
    }

    public class Tab
    {
        [JsonProperty("tabProperties")] public TabProperties TabProperties { get; set; }
        [JsonProperty("childTabs")] public IList<Tab> ChildTabs { get; set; }
        [JsonProperty("documentTab")] public DocumentTab DocumentTab { get; set; }
    }

    public class TabProperties
    {
        [JsonProperty("tabId")] public string TabId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
    }

    public class DocumentTab
    {
        [JsonProperty("body")] public Body Body { get; set; }
        [JsonProperty("headers")] public IDictionary<string, Header> Headers { get; set; }
        [JsonProperty("footers")] public IDictionary<string, Footer> Footers { get; set; }
        [JsonProperty("footnotes")] public IDictionary<string, Footnote> Footnotes { get; set; }
        [JsonProperty("inlineObjects")] public IDictionary<string, InlineObject> InlineObjects { get; set; }
        [JsonProperty("positionedObjects")] public IDictionary<string, PositionedObject> PositionedObjects { get; set; }
    }

    public class Body
    {
        [JsonProperty("content")] public IList<StructuralElement> Content { get; set; }
    }

    public class Header
    {
        [JsonProperty("content")] public IList<StructuralElement> Content { get; set; }
    }

    public class Footer
    {
        [JsonProperty("content")] public IList<StructuralElement> Content { get; set; }
    }

    public class Footnote
    {
        [JsonProperty("content")] public IList<StructuralElement> Content { get; set; }
    }

    /// <summary>
    /// The real element also has startIndex, endIndex, sectionBreak and tableOfContents. A table of
    /// contents comes back here with both properties null, so its text cannot be reached.
    /// </summary>
    public class StructuralElement
    {
        [JsonProperty("paragraph")] public Paragraph Paragraph { get; set; }
        [JsonProperty("table")] public Table Table { get; set; }
    }

    public class Paragraph
    {
        [JsonProperty("elements")] public IList<ParagraphElement> Elements { get; set; }
        [JsonProperty("positionedObjectIds")] public IList<string> PositionedObjectIds { get; set; }
    }

    /// <summary>
    /// The real element also has startIndex, endIndex, autoText, pageBreak, columnBreak,
    /// horizontalRule and equation, none of which are mapped here.
    /// </summary>
    public class ParagraphElement
    {
        [JsonProperty("textRun")] public TextRun TextRun { get; set; }
        [JsonProperty("footnoteReference")] public FootnoteReference FootnoteReference { get; set; }
        [JsonProperty("person")] public Person Person { get; set; }
        [JsonProperty("richLink")] public RichLink RichLink { get; set; }
        [JsonProperty("dateElement")] public DateElement DateElement { get; set; }
        [JsonProperty("inlineObjectElement")] public InlineObjectElement InlineObjectElement { get; set; }
    }

    public class TextRun
    {
        [JsonProperty("content")] public string Content { get; set; }
        [JsonProperty("textStyle")] public TextStyle TextStyle { get; set; }
    }

    public class TextStyle
    {
        [JsonProperty("link")] public Link Link { get; set; }
    }

    public class Link
    {
        [JsonProperty("url")] public string Url { get; set; }
    }

    public class FootnoteReference
    {
        [JsonProperty("footnoteId")] public string FootnoteId { get; set; }
        [JsonProperty("footnoteNumber")] public string FootnoteNumber { get; set; }
    }

    public class Person
    {
        [JsonProperty("personProperties")] public PersonProperties PersonProperties { get; set; }
    }

    public class PersonProperties
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
    }

    public class RichLink
    {
        [JsonProperty("richLinkProperties")] public RichLinkProperties RichLinkProperties { get; set; }
    }

    public class RichLinkProperties
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("uri")] public string Uri { get; set; }
    }

    public class DateElement
    {
        [JsonProperty("dateElementProperties")] public DateElementProperties DateElementProperties { get; set; }
    }

    public class DateElementProperties
    {
        [JsonProperty("displayText")] public string DisplayText { get; set; }
    }

    public class InlineObjectElement
    {
        [JsonProperty("inlineObjectId")] public string InlineObjectId { get; set; }
    }

    public class InlineObject
    {
        [JsonProperty("inlineObjectProperties")] public InlineObjectProperties InlineObjectProperties { get; set; }
    }

    public class InlineObjectProperties
    {
        [JsonProperty("embeddedObject")] public EmbeddedObject EmbeddedObject { get; set; }
    }

    public class PositionedObject
    {
        [JsonProperty("positionedObjectProperties")] public PositionedObjectProperties PositionedObjectProperties { get; set; }
    }

    public class PositionedObjectProperties
    {
        [JsonProperty("embeddedObject")] public EmbeddedObject EmbeddedObject { get; set; }
    }

    public class EmbeddedObject
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
    }

    /// <summary>
    /// The real Table also has rows and tableStyle.
    /// </summary>
    public class Table
    {
        [JsonProperty("columns")] public int? Columns { get; set; }
        [JsonProperty("tableRows")] public IList<TableRow> TableRows { get; set; }
    }

    public class TableRow
    {
        [JsonProperty("tableCells")] public IList<TableCell> TableCells { get; set; }
    }

    public class TableCell
    {
        [JsonProperty("content")] public IList<StructuralElement> Content { get; set; }
        [JsonProperty("tableCellStyle")] public TableCellStyle TableCellStyle { get; set; }
    }

    public class TableCellStyle
    {
        [JsonProperty("rowSpan")] public int? RowSpan { get; set; }
        [JsonProperty("columnSpan")] public int? ColumnSpan { get; set; }
    }
}
