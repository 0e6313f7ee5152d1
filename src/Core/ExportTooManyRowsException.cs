/*
 * Exception that carries the offending row count, with a message stating both that count and the
 * xlsx row limit.
 */
using System;

namespace Sylavo.Core;

/// <summary>
/// xlsx 出力で行数が上限を超えたことを通知する例外。
/// </summary>
public sealed class ExportTooManyRowsException : Exception
{
    private const int MaxRows = Limits.XlsxMaxRows;

    public int Rows { get; }

    public ExportTooManyRowsException(int rows)
        : base($"xlsx の行数上限（{MaxRows}）を超えています: {rows}")
    {
        Rows = rows;
    }
}
