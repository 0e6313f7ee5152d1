/*
 * Places the caret in a DOCX opened through Word's COM automation, preferring a comment picked by
 * index and falling back to text searches among comments and then in the body. TryOpenAtComment
 * resolves the Word type and opens the document. It captures Word's find settings before any
 * search and restores them afterwards, whichever path selected something. Each COM read or
 * selection has its own try, so a failure is logged at debug level and the next fallback runs
 * instead of aborting. OpenAtPart runs a part-based open inside ComRelease.Run.
 */
using AppLog = Sylavo.Core.AppLog;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>Opens a DOCX in the shell's Word instance and places the caret at the requested spot.</summary>
internal static partial class WordNavigator
{
    /// <summary>
    /// Opens the document and selects the comment at <paramref name="commentIndex"/> when the
    /// comment picker accepts it for the searched text. Otherwise it falls back to a text search,
    /// first among comments and then in the body.
    /// </summary>
    private static JumpOutcome TryOpenAtComment(string filePath, int commentIndex, string searchText)
    {
        var wordType = OfficeProgId.TypeFor("Word.Application");
        // If no type exists for the Word ProgID, nothing is attempted and NotOpened is returned.
        if (wordType == null) return JumpOutcome.NotOpened;

        try
        {
            var opened = EnsureOpen(wordType, filePath);
            // A null result from EnsureOpen means no document is available, which is also reported
            // as NotOpened.
            if (opened is null) return JumpOutcome.NotOpened;

            var (app, doc) = opened.Value;
            // Find settings are captured before any search changes them, and the finally block
            // puts them back even when a step throws.
            var findOptions = FindOptions.Capture(app);
            try
            {
                var text = Truncate(searchText);
                // Tracks whether any strategy has selected something; each later fallback runs
                // only while this is still false.
                var pinpointed = false;

                // A negative index skips the index lookup and goes straight to the text search.
                if (commentIndex >= 0)
                {
                    try
                    {
                        dynamic comments = doc.Comments;
                        // The bounds check uses the 0-based index: with Count 3, indexes 0 to 2
                        // pass and map to items 1 to 3.
                        if (commentIndex < (int)comments.Count)
                        {
                            // Word's collection is 1-based.
                            dynamic comment = comments[commentIndex + 1];

                            // The empty defaults let Accepts still decide when a property read
                            // fails.
                            string rangeText = "";
                            try
                            {
                                rangeText = (string)comment.Range.Text;
                            }
                            catch (Exception ex)
                            {
                                AppLog.Debug("WordNavigator.OpenAtComment/RangeText", ex);
                            }

                            string author = "";
                            try
                            {
                                author = (string)comment.Author;
                            }
                            catch (Exception ex)
                            {
                                AppLog.Debug("WordNavigator.OpenAtComment/Author", ex);
                            }

                            if (WordCommentPick.Accepts(text, rangeText, author))
                            {
                                try
                                {
                                    comment.Scope.Select();
                                    pinpointed = true;
                                }
                                catch (Exception ex)
                                {
                                    AppLog.Debug("WordNavigator.OpenAtComment/Scope", ex);
                                }

                                if (!pinpointed)
                                {
                                    try
                                    {
                                        comment.Reference.Select();
                                        pinpointed = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        AppLog.Debug("WordNavigator.OpenAtComment/Reference", ex);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.Debug("WordNavigator.OpenAtComment/ByIndex", ex);
                    }
                }

                // With empty text no search runs, so an unaccepted or missing comment leaves the
                // selection untouched.
                if (!pinpointed && text.Length > 0)
                {
                    try
                    {
                        // The loose search runs only when the exact search selects nothing,
                        // because || short-circuits.
                        pinpointed = TrySelectComment(doc, text, exact: true)
                            || TrySelectComment(doc, text, exact: false);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Debug("WordNavigator.OpenAtComment/ByText", ex);
                    }

                    if (!pinpointed)
                    {
                        // The body search comes last, and its result does not change the outcome.
                        FindInBody(app, text);
                    }
                }
            }
            finally
            {
                findOptions.Restore();
            }

            BringToFront(app);
            // Success is reported once the document is open, even if nothing was pinpointed.
            return new JumpOutcome(true, AppSettingRequest.None);
        }
        catch (Exception ex)
        {
            // Any exception from opening or bringing Word forward is turned into the outcome
            // returned by FailureOutcome.
            return FailureOutcome(ex, "WordNavigator.TryOpenAtComment");
        }
    }

    /// <summary>
    /// Opens the DOCX at the given document part and index, optionally at a matched spot.
    /// </summary>
    public static JumpOutcome OpenAtPart(string filePath, DocPartKind part, int partIndex, MatchSpot spot)
        => ComRelease.Run(() => TryOpenAtPart(filePath, part, partIndex, spot));
}
