/*
 * Hit in a text file: line, column, match length and the line's content.
 */
namespace Sylavo.Core.Models;

public record TextSearchResult(
    string FilePath,
    int LineNumber,
    int Column,
    int MatchLength,
    string LineContent) : SearchHitBase(FilePath);
