namespace Sylavo.UI;

/// <summary>
/// One row of the "all" tab: the hit kind (<see cref="ResultKind"/>) and the hit itself
/// (SearchResult, DocSearchResult, TextSearchResult or NameSearchResult).
/// </summary>
internal sealed record AllRow(int Kind, object Item);
