/*
 * Declares an empty partial class and a small immutable record pairing an integer with text.
 */
using System;
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal static partial class WordNavigator
{
}

/// <summary>
/// Being a record struct, two entries are equal when both Type and Text match.
/// </summary>
internal readonly record struct WordRevisionEntry(int Type, string Text);
