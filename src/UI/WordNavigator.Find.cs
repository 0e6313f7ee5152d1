/*
 * Searches Word text for a sanitized string and selects the first match. FindAndSelect searches a
 * range the caller supplies, and FindInBody searches the active document's main content. Both
 * follow the same steps: sanitize, configure Find, execute, select. Each reports no match or an
 * error as false.
 */
using System;
using System.Linq;
using Sylavo.Core;

namespace Sylavo.UI
{
    /// <summary>
    /// Переход к месту в открытом документе Word: текст для поиска готовится через <see cref="WordFindText"/>,
    /// найденный фрагмент выделяется.
    /// </summary>
    internal static partial class WordNavigator
    {
        private static bool FindAndSelect(dynamic range, string needle)
        {
            var t = WordFindText.Sanitize(needle);
            // An empty string after sanitizing leaves nothing to search for, so Word is never
            // called.
            if (t.Length == 0)
            {
                return false;
            }

            try
            {
                dynamic find = range.Find;
                ConfigureLiteralFind(find, WdFindStop);
                find.Text = t;
                // When Execute succeeds, Word narrows this same range to the matched text, so
                // Select highlights only the match.
                if ((bool)find.Execute())
                {
                    range.Select();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any COM or dynamic-binding error is logged at debug level and turned into a
                // false result.
                AppLog.Debug("WordNavigator.FindAndSelect", ex);
            }

            return false;
        }

        private static bool FindInBody(dynamic app, string needle)
        {
            var t = WordFindText.Sanitize(needle);
            if (t.Length == 0)
            {
                return false;
            }

            try
            {
                // Content is kept in a local variable because Execute shrinks that same Range
                // object to the match. Reading Content again would return the whole document
                // instead.
                var body = app.ActiveDocument.Content;
                var find = body.Find;
                ConfigureLiteralFind(find, WdFindStop);
                find.Text = t;
                if ((bool)find.Execute())
                {
                    body.Select();
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug("WordNavigator.FindInBody", ex);
            }

            return false;
        }
    }
}
