namespace Sylavo.Core.Models;

public enum CellValueType { String, Number, Date, Boolean }

/// <summary>
/// None means no setting prompt is needed; the other values name the case that triggered one.
/// </summary>
public enum AppSettingRequest
{
    None, WordHiddenText, WordRevisions, ExcelComment, PptNotes, PptNormal,
    LibreOfficeNote, LibreOfficeHiddenSheet, LibreOfficeCsvReopened, OfficeBusy,
    LibreOfficeTimedOut, LibreOfficeCancelled, LibreOfficeHiddenText,
}

/// <summary>
/// Hit kinds are spread across the chart, pivot and table fields of SearchResult.
/// </summary>
public enum HitKind { Cell, Shape, Comment, Formula, HeaderFooter, DataValidation, DefinedName, DocumentProperty, Chart, Pivot, Slicer, Table, ExternalLink, CondFormat, SheetName, ImageText }

public enum DocPartKind { Body, Header, Footer, Footnote, Endnote, Notes, Property }

public enum DocAnchorUnit { None, Paragraph, Slide, Page, Page0 }

public enum PivotElement { None, Name, Field, DataField, Item }

public enum WordRevisionKind { None, Inserted, Deleted, MovedFrom, MovedTo }

/// <summary>
/// None is the default for hits that are not chart text.
/// </summary>
public enum ChartElement
{
    None,
    Title,
    AxisTitle,
    SeriesName,
    Category,
    Value,
    DataLabel,
}
