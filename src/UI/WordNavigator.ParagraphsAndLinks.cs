/*
 * Opens a Word document through COM and moves the selection to a matched paragraph or hyperlink,
 * then brings Word to the front. Each public entry runs its worker inside ComRelease.Run. The
 * workers resolve the Word COM type, obtain the application and document from EnsureOpen, and turn
 * exceptions into a failure outcome. Link jumps prefer the matching link in the requested
 * paragraph, then any matching link, then the paragraph itself.
 */
using System;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class WordNavigator
{
  // 非表示の Shape は選択しない (Visible を読めない場合は選択を試みる)。
  private static bool TrySelectWordShape(dynamic shape)
  {
    try
    {
      try { if ((int)shape.Visible == 0) return false; }
      catch (Exception ex) { AppLog.Debug("WordNavigator.TrySelectWordShape/Visible", ex); }
      shape.Select();
      return true;
    }
    catch (Exception ex)
    {
      AppLog.Debug("WordNavigator.TrySelectWordShape", ex);
      return false;
    }
  }

  public static JumpOutcome OpenAtParagraph(string filePath, MatchSpot spot)
    => ComRelease.Run(() => TryOpenAtParagraph(filePath, spot));

  private static JumpOutcome TryOpenAtParagraph(string filePath, MatchSpot spot)
  {
    var t = OfficeProgId.TypeFor("Word.Application");
    // When no Word ProgID resolves, NotOpened is returned without raising an exception.
    if (t == null)
      return JumpOutcome.NotOpened;
    try
    {
      var ensured = EnsureOpen(t, filePath);
      // A null result from EnsureOpen means no document could be obtained.
      if (ensured == null)
        return JumpOutcome.NotOpened;
      var (app, doc) = ensured.Value;

      LandOnParagraph(doc, spot);
      BringToFront(app);

      return new JumpOutcome(true);
    }
    catch (Exception ex)
    {
      return FailureOutcome(ex, "WordNavigator.TryOpenAtParagraph");
    }
  }

  public static JumpOutcome OpenAtLink(string filePath, MatchSpot spot)
    => ComRelease.Run(() => TryOpenAtLink(filePath, spot));

  private static JumpOutcome TryOpenAtLink(string filePath, MatchSpot spot)
  {
    var t = OfficeProgId.TypeFor("Word.Application");
    if (t == null)
      return JumpOutcome.NotOpened;
    try
    {
      var ensured = EnsureOpen(t, filePath);
      if (ensured == null)
        return JumpOutcome.NotOpened;
      var (app, doc) = ensured.Value;

      // 一致するリンクがあれば、その範囲を Selection にする (段落番号が一致するものを優先)。
      dynamic? found = null;
      dynamic? fallback = null;
      try
      {
        foreach (dynamic hl in doc.Hyperlinks)
        {
          string addr = "";
          string sub = "";
          try { addr = (string)hl.Address ?? ""; }
          catch (Exception ex) { AppLog.Debug("WordNavigator.OpenAtLink/Address", ex); }
          try { sub = (string)hl.SubAddress ?? ""; }
          catch (Exception ex) { AppLog.Debug("WordNavigator.OpenAtLink/SubAddress", ex); }
          if (WordLinkMatch.IsSameUrl(addr, sub, spot.LineText))
          {
            dynamic r = hl.Range;
            // The first URL match is kept so that something is still selected when no paragraph
            // number agrees or ParagraphNumber is zero or less.
            fallback ??= r;
            // A link's paragraph index is the paragraph count of the range from the document start
            // to the link's start. For example, a link starting in the third paragraph gives 3 and
            // matches ParagraphNumber 3.
            if (spot.ParagraphNumber > 0
                && (int)doc.Range(0, (int)r.Start).Paragraphs.Count == spot.ParagraphNumber)
            {
              found = r;
              break;
            }
          }
        }
        found ??= fallback;
        if (found != null)
          found.Select();
      }
      catch (Exception ex)
      {
        AppLog.Debug("WordNavigator.OpenAtLink", ex);
        // Clearing found makes a search that failed partway fall back to paragraph landing.
        found = null;
      }

      // Success is still reported when only paragraph landing was possible.
      if (found == null)
        LandOnParagraph(doc, spot);

      BringToFront(app);
      return new JumpOutcome(true);
    }
    catch (Exception ex)
    {
      return FailureOutcome(ex, "WordNavigator.TryOpenAtLink");
    }
  }

  public static JumpOutcome OpenAtChart(string filePath, int chartNo)
    => ComRelease.Run(() => TryOpenAtChart(filePath, chartNo));
}
