/*
 * Opens a file in Word through late-bound COM and tries to select matched text inside a footnote,
 * endnote, or header/footer part. The user's find settings are captured first and restored
 * afterwards, whatever happens during selection. If the part search fails, the code falls back to
 * a body search. Then the window is brought forward.
 */
using System.Diagnostics;
using Sylavo.Core;
using Sylavo.Core.Models;
using System;
using System.Windows.Forms;

namespace Sylavo.UI;

internal static partial class WordNavigator
{
    // 파일을 연 뒤 footnote / endnote / header / footer 파트(kind + index) 범위에서 일치 텍스트를 선택한다.
    // Word 가 없거나 열기에 실패하면 예외를 던지지 않고 JumpOutcome.NotOpened 또는 실패 결과를 돌려준다.
    private static JumpOutcome TryOpenAtPart(string filePath, DocPartKind part, int partIndex, MatchSpot spot)
    {
        var t = OfficeProgId.TypeFor("Word.Application");
        // Without a registered Word type, the method returns before any COM work.
        if (t is null) return JumpOutcome.NotOpened;

        dynamic app;
        dynamic doc;
        try
        {
            var ensured = EnsureOpen(t, filePath);
            if (!ensured.HasValue) return JumpOutcome.NotOpened;
            (app, doc) = ensured.Value;

            // Captured before any Find call, so the finally block can restore the settings even if
            // selection throws.
            var options = FindOptions.Capture(app);
            try
            {
                string needle = Truncate(spot.MatchedText);

                // 인쇄 모양 보기(wdPrintView=3)로 전환한다. 실패는 무시한다.
                try
                {
                    app.ActiveWindow.View.Type = 3;
                }
                catch (Exception ex)
                {
                    AppLog.Debug("WordNavigator.OpenAtPart/ViewType", ex);
                }

                bool ok;
                switch (part)
                {
                    case DocPartKind.Footnote:
                        ok = TrySelectNote(doc, doc.Footnotes, partIndex, spot, needle);
                        break;
                    case DocPartKind.Endnote:
                        ok = TrySelectNote(doc, doc.Endnotes, partIndex, spot, needle);
                        break;
                    default:
                        // Every kind other than Footnote or Endnote is routed to the header/footer
                        // search.
                        ok = TrySelectInHeadersFooters(doc, part, spot, needle);
                        break;
                }

                // 범위 Find 가 실패해도 본문 Find 로 폴백한다.
                if (!ok && needle.Length > 0)
                {
                    FindInBody(app, needle);
                }
            }
            finally
            {
                options.Restore();
            }

            // 앞으로 가져온다.
            BringToFront(app);

            // The result reports success once the document is open, even when neither search found
            // the text.
            return new JumpOutcome(true, AppSettingRequest.None);
        }
        catch (Exception ex)
        {
            // Exceptions from opening, restoring options or bringing the window forward all become
            // a failure result.
            return FailureOutcome(ex, "WordNavigator.TryOpenAtPart");
        }
    }
}
