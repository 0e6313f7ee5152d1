/*
 * Opens a workbook and brings a target cell or shape in front of the user, returning a jump result
 * along with a request about an app setting. For a cell, it opens the worksheet, selects the cell,
 * checks whether the cell's comment will show, and then brings Excel forward. A hidden sheet or a
 * failure still brings the opened book to the front through helpers.
 */
using System;

using IOPath = System.IO.Path;

using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// 標記のある Excel セルへ飛ぶ。
/// 開けて・選択して・前面に出し、失敗したらその結果を返す。
/// </summary>
internal static partial class ExcelNavigator
{
    private static ExcelJumpOutcome TryOpenAtComment(
        string filePath,
        string? sheetName,
        string cellAddress,
        bool maximize)
    {
        dynamic? excel;
        bool hiddenSheet;
        ExcelJumpResult fail;

        dynamic? worksheet = OpenWorksheet(filePath, sheetName, out excel,
            out hiddenSheet, out fail);
        // A null worksheet means opening failed, and fail then holds the reason reported by
        // OpenWorksheet.
        if (worksheet == null)
            return new ExcelJumpOutcome(fail, AppSettingRequest.None);

        // 非表示のシートは表示できないので、ブックを前面に出すだけ
        if (hiddenSheet)
            return new ExcelJumpOutcome(ShowOpenedBook(excel, maximize), AppSettingRequest.None);

        try
        {
            dynamic cell = worksheet.Range[cellAddress];
            cell.Select();

            // The ExcelComment setting is requested only when the selected cell's comment is
            // judged not shown, so the caller can act on it.
            var restore = CommentShown(excel, cell)
                ? AppSettingRequest.None
                : AppSettingRequest.ExcelComment;
            FinishForeground(excel, maximize);

            return new ExcelJumpOutcome(ExcelJumpResult.Jumped, restore);
        }
        catch (Exception ex)
        {
            // After an error, AfterOpenFailure chooses the result, and no setting request is
            // returned.
            return new ExcelJumpOutcome(
                AfterOpenFailure(ex, excel, maximize, "ExcelNavigator.TryOpenAtComment"),
                AppSettingRequest.None);
        }
    }

    /// <summary>
    /// この吹き出しが今も出ているか。
    /// コメントの Visible と DisplayCommentIndicator を読んで判定する。
    /// 例外時は true (= 出ている) として返す。
    /// </summary>
    private static bool CommentShown(dynamic excel, dynamic range)
    {
        try
        {
            bool visible = (bool)range.Comment.Visible;
            int indicator = (int)excel.DisplayCommentIndicator;
            return AppSettingCheck.ExcelCommentOk(visible, indicator);
        }
        catch (Exception ex)
        {
            AppLog.Debug("ExcelNavigator.CommentShown", ex);
            return true; // 分からないときは出ている側に倒す
        }
    }

    /// <summary>
    /// Runs TryOpenAtShape inside ComRelease.Run and passes its outcome, with the path, to Finish.
    /// </summary>
    public static ExcelJumpResult OpenAtShape(
        string filePath,
        string? sheetName,
        string shapeName,
        string anchorCell,
        bool maximize = false,
        ShapeTextMatch match = default)
        => Finish(filePath, ComRelease.Run(() =>
            TryOpenAtShape(filePath, sheetName, shapeName, anchorCell, maximize, match)));
}
