/*
 * Selects parts of an Excel table through late-bound COM and turns failures into jump results.
 * Each COM call is wrapped so that errors are logged and returned as false or a result value. The
 * Finish overloads open the file the fallback way whenever the result is Fallback.
 * AfterOpenFailure chooses between dropping the cached Excel instance and bringing the open
 * workbook forward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Sylavo.Core;

namespace Sylavo.UI;

/// <summary>
/// 엑셀 파일 바로 열기 + 분석 그림 클릭 → 원본 셀·피벗 콘텐츠로 점프.
/// </summary>
internal static partial class ExcelNavigator
{
    /// <summary>
    /// 엑셀에서 데이터 표의 열(컬럼) 머리글 셀을 선택(파란 강조)한다.
    /// listObject: ListObject COM 객체, text: 매칭할 컬럼 이름(부분 일치 허용).
    /// 못 찾으면 false.
    /// </summary>
    private static bool TrySelectTableColumnHeader(dynamic listObject, string text)
    {
        // If enumeration throws partway, matching still runs on the names gathered so far. Null
        // names become empty strings.
        var names = new List<string>();
        int index;
        try
        {
            foreach (dynamic column in listObject.ListColumns)
            {
                names.Add((string)column.Name ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            AppLog.Debug("ExcelNavigator.TrySelectTableColumnHeader/ListColumns", ex);
        }

        index = ExcelChartPivotJump.FindTableColumn(names, text);
        if (index == ExcelChartPivotJump.NoTableColumn) return false;

        try
        {
            // The found index is used as the column number in the header row, which Excel counts
            // from 1.
            listObject.HeaderRowRange.Cells(1, index).Select();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Debug("ExcelNavigator.TrySelectTableColumnHeader/Select", ex);
            return false;
        }
    }

    /// <summary>
    /// 표를 누르면 엑셀에서 표 전체 범위(머리글 + 데이터)를 선택해 표가 통째로 보이게 한다.
    /// </summary>
    private static bool TrySelectTableRange(dynamic listObject)
    {
        try
        {
            listObject.Range.Select();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Debug("ExcelNavigator.TrySelectTableRange", ex);
            return false;
        }
    }

    private static ExcelJumpResult Finish(string filePath, ExcelJumpResult result)
    {
        // The result is returned unchanged, after the fallback open has run.
        if (result == ExcelJumpResult.Fallback) FallbackOpen(filePath);
        return result;
    }

    private static ExcelJumpOutcome Finish(string filePath, ExcelJumpOutcome outcome)
    {
        if (outcome.Result == ExcelJumpResult.Fallback) FallbackOpen(filePath);
        return outcome;
    }

    private static ExcelJumpResult ShowOpenedBook(dynamic excel, bool maximize, ExcelJumpResult result = ExcelJumpResult.HiddenSheet)
    {
        // A failure to bring the window forward is logged only. The given result still stands.
        try
        {
            FinishForeground(excel, maximize);
        }
        catch (Exception ex)
        {
            AppLog.Debug("ExcelNavigator.ShowOpenedBook", ex);
        }

        return result;
    }

    private static ExcelJumpResult AfterOpenFailure(Exception ex, dynamic excel, bool maximize, string where)
    {
        AppLog.Debug(where, ex);
        bool contextDead = OfficeComErrors.IsDead(ex);
        // A dead COM context or a missing instance clears the cached _excel, so it is not reused.
        if (contextDead || excel == null)
        {
            _excel = null;
            return ExcelJumpResult.Fallback;
        }
        // Transient errors report Busy, and other errors report OpenedOnly.
        return ShowOpenedBook(excel, maximize, OfficeComErrors.IsTransient(ex) ? ExcelJumpResult.Busy : ExcelJumpResult.OpenedOnly);
    }
}
