using System.Drawing.Drawing2D;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// Main search window.
/// </summary>
public partial class MainForm : Form
{
}
