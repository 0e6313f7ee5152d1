namespace Sylavo.UI
{
    internal static partial class ExcelNavigator
    {
    }
}
