using System;
using System.Collections.Generic;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// 엑셀 점프 — 차트 축 제목이나 피벗 원본을 찾아 선택한다.
/// Excel 개체는 dynamic(COM) 으로 다룬다.
/// </summary>
internal static partial class ExcelNavigator
{
    /// <summary>
    /// Finds the chart axis whose title matches the text and selects that title. Returns false when
    /// no axis matches, leaving the selection unchanged.
    /// </summary>
    private static bool TrySelectAxisTitle(object chart, string text)
    {
        // 각 축을 직접 조회하며 HasTitle 을 함께 기록한다.
        // 제목이 없는 축은 HasTitle 이 False 이므로 빈 텍스트로 남긴다.
        var axes = new List<(int Index, bool HasTitle, string Text)>();
        // Each axis index is queried on its own, so one failing index does not stop the others
        // from being collected.
        foreach (int a in ExcelChartPivotJump.AxisIndexes)
        {
            try
            {
                dynamic axis = ((dynamic)chart).Axes(a);
                bool hasTitle = (bool)axis.HasTitle;
                // A missing AxisTitle.Text is stored as an empty string, so PickAxisIndex never
                // receives null text.
                axes.Add((a, hasTitle, hasTitle ? (string)axis.AxisTitle.Text ?? string.Empty : string.Empty));
            }
            catch (Exception ex)
            {
                // Axes(n) 조회에 실패한 인덱스는 건너뛴다.
                Sylavo.Core.AppLog.Debug($"ExcelNavigator.TrySelectAxisTitle/Axes({a})", ex);
            }
        }
        int index = ExcelChartPivotJump.PickAxisIndex(axes, text);
        // PickAxisIndex uses 0 to mean no match.
        if (index == ExcelChartPivotJump.NoAxis) return false;   // 맞는 축 제목 없음
        // 축 본체가 아니라 축 제목 개체를 선택한다.
        ((dynamic)chart).Axes(index).AxisTitle.Select();
        return true;
    }

    /// <summary>
    /// 피벗필드(또는 피벗값) 표시 텍스트의 위치로 점프한다.
    /// COM 개체 해제를 보장한 채 시도하고, 결과를 마무리해 돌려준다.
    /// </summary>
    public static ExcelJumpResult OpenAtPivot(string filePath, string sheetName,
        string pivotName, PivotElement element, string fieldName, string text, string navCell,
        bool maximize = false)
    {
        // Finish runs on the result only after ComRelease.Run has returned.
        return Finish(filePath, ComRelease.Run(() =>
            TryOpenAtPivot(filePath, sheetName, pivotName, element, fieldName, text, navCell, maximize)));
    }
}
