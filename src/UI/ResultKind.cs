using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// Kind codes of the "all" tab rows. They are AllTabComposer's codes, so its slash-cell rules
/// read the same values.
/// </summary>
internal static class ResultKind
{
    public const int Table = AllTabComposer.KindTable;
    public const int Doc = AllTabComposer.KindDoc;
    public const int Text = AllTabComposer.KindText;
    public const int Name = AllTabComposer.KindName;
}
