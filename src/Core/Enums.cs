/*
 * Shared enumerations for the core layer: interface language, outcomes of toggling a favorite,
 * settings load outcomes, search content groups and kinds, and time-limit kind and status. They
 * carry no behavior, and callers branch on their values.
 */
namespace Sylavo.Core;

public enum AppLanguage { Japanese, English, ChineseSimplified, ChineseTraditional, Korean }

public enum FavoriteToggleResult { Added, Removed, Rejected, LimitReached }

/// <summary>
/// Internal, unlike the other enums here, so it cannot appear in public signatures outside this
/// assembly.
/// </summary>
internal enum LoadOutcome { Ok, RecoveredFromBackup, ResetToDefaults }

public enum SearchContentGroup { Body, Shapes, Comments, Formulas, Hidden, Others }

public enum SearchContentKind
{
    CellValue, BodyText, Revisions, Ruby, SpeakerNotes, HeaderFooter, Footnotes,
    PrintHeaderFooter, Shapes, SmartArt, ChartText, AltText, Notes, Comments,
    CommentAuthor, CellFormula, ConditionalFormat, TableCalcColumn, DocProperties,
    PivotSlicerTable, ExternalLinks, SheetNames, SectionNames, LinkUrls, SmartChips,
    MasterLayout, ParagraphSideText, DataValidation, DefinedNames, HiddenCells,
    HiddenSheets, HiddenSlides, HiddenShapes, HiddenText, InvisibleText,
    FormControls, PdfBookmarks, ImageText,
}

public enum TimeLimitKind { None, Tester, Trial }

public enum TimeLimitStatus { NotLimited, Ok, FileMissing, Malformed, BadSignature, Expired, ClockRolledBack }
