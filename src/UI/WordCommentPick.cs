namespace Sylavo.UI;

/// <summary>
/// The decision made per Word comment while scanning: is it the one being sought?
/// Kept free of any Word process so it can be tested on its own.
/// </summary>
internal static class WordCommentPick
{
    /// <summary>
    /// <paramref name="needle"/> is the comment designation being sought;
    /// <paramref name="commentAuthor"/> is the comment's author. Accepts when the needle is empty,
    /// or the comment body contains the needle, or the author is exactly the needle. A
    /// <c>Contains</c> miss still falls through to the author check, so an author-only comment
    /// counts too.
    /// </summary>
    public static bool Accepts(string needle, string commentText, string? commentAuthor)
        => needle.Length == 0
           || commentText.Contains(needle, StringComparison.Ordinal)
           || string.Equals(commentAuthor, needle, StringComparison.Ordinal);
}
