using System;
using System.Drawing.Text;
using Sylavo.Core.Models;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.FileSystem;

namespace Sylavo.UI;

internal static partial class WordNavigator
{
}

/// <summary>
/// Immutable value pair of revision kind and text; equality compares both fields.
/// </summary>
internal readonly record struct WordRevisionEntry(int Type, string Text);
