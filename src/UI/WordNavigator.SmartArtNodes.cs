/*
 * Reads each SmartArt node's text through late-bound dynamic calls into a list, with one entry per
 * node.
 */
namespace Sylavo.UI;
internal static partial class WordNavigator
{
    private static System.Collections.Generic.List<string> ReadSmartArtNodeTexts(object smartArt)
    {
        var result = new System.Collections.Generic.List<string>();
        object nodes = ((dynamic)smartArt).AllNodes;
        
        int count = (int)((dynamic)nodes).Count;
        // Node indexes are 1-based and run to Count inclusive.
        for (int i = 1; i <= count; i++)
        {
            string t = null;
            try
            {
                t = (string)((dynamic)nodes).Item(i).TextFrame2.TextRange.Text;
            }
            catch (System.Exception ex){ Sylavo.Core.AppLog.Debug("WordNavigator.ReadSmartArtNodeTexts", ex); }
            // A node whose text can't be read adds null, which keeps list positions aligned with
            // node indexes.
            result.Add(t);
        }
        return result;
    }
}
