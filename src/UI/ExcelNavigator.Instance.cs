using System.Runtime.InteropServices;
using Sylavo.Core;
using Sylavo.Core.Models;

namespace Sylavo.UI;

/// <summary>
/// The Excel instance, the shared open step (book → sheet) and the entry points for a cell, a
/// sheet, a comment and a plain open.
/// </summary>
internal static partial class ExcelNavigator
{
    private const int XlSheetVisible = -1;
    private const int XlMaximized = -4137;
    private const int XlMinimized = -4140;
    private const int XlNormal = -4143;

    /// <summary>The Excel instance this program drives; dropped when it dies.</summary>
    private static object? _excel;

    private static readonly Lazy<bool> _installed = new(() => OfficeProgId.TypeFor("Excel.Application") != null);

    /// <summary>Whether Excel can be automated here (checked once).</summary>
    public static bool IsExcelInstalled => _installed.Value;

    /// <summary>Opens the file the plain way (its associated app), without a jump.</summary>
    public static void OpenFile(string filePath) =>
        ProcessLauncher.TryOpenFile("ExcelNavigator.OpenFile", filePath, null);

    private static void FallbackOpen(string filePath) => OpenFile(filePath);

    public static ExcelJumpResult OpenAtCell(string filePath, string sheetName, string cellAddress, bool maximize = false)
        => Finish(filePath, ComRelease.Run(() => TryOpenAtCell(filePath, sheetName, cellAddress, maximize)));

    public static ExcelJumpResult OpenAtSheet(string filePath, string sheetName, bool maximize = false)
        => Finish(filePath, ComRelease.Run(() => TryOpenAtCell(filePath, sheetName, string.Empty, maximize)));

    public static ExcelJumpOutcome OpenAtComment(string filePath, string sheetName, string cellAddress, bool maximize = false)
        => Finish(filePath, ComRelease.Run(() => TryOpenAtComment(filePath, sheetName, cellAddress, maximize)));

    /// <summary>Opens the sheet and selects the cell; an empty address only shows the sheet.</summary>
    private static ExcelJumpResult TryOpenAtCell(string filePath, string sheetName, string cellAddress, bool maximize)
    {
        dynamic? ws = OpenWorksheet(filePath, sheetName, out dynamic? excel, out bool hiddenSheet, out ExcelJumpResult failure);
        if (ws == null) return failure;
        if (hiddenSheet) return ShowOpenedBook(excel, maximize);

        try
        {
            if (cellAddress.Length > 0)
                ws.Range[cellAddress].Select();
            FinishForeground(excel, maximize);
            return ExcelJumpResult.Jumped;
        }
        catch (Exception ex)
        {
            return AfterOpenFailure(ex, excel, maximize, "ExcelNavigator.TryOpenAtCell");
        }
    }

    /// <summary>
    /// Opens (or reuses) the book in Excel and activates the sheet. Returns the worksheet, with
    /// <paramref name="excel"/> the Application; <paramref name="hiddenSheet"/> is true when the
    /// sheet is hidden, so it is returned unactivated and nothing on it can be selected. Returns
    /// null when the sheet cannot be reached, with <paramref name="failure"/> saying why.
    /// </summary>
    private static dynamic? OpenWorksheet(string filePath, string? sheetName,
        out dynamic? excel, out bool hiddenSheet, out ExcelJumpResult failure)
    {
        excel = null;
        hiddenSheet = false;
        failure = ExcelJumpResult.Fallback;

        var excelType = OfficeProgId.TypeFor("Excel.Application");
        if (excelType is null) return null;

        // Workbooks report FullName as an absolute path.
        if (!Path.IsPathFullyQualified(filePath))
            filePath = Path.GetFullPath(filePath);

        dynamic? book = null;
        try
        {
            if (_excel != null)
            {
                dynamic current = _excel;
                try { _ = OfficeComErrors.Retry(() => current.Version, "ExcelNavigator.OpenWorksheet/Version"); }
                catch (Exception ex) when (OfficeComErrors.IsDead(ex))
                {
                    AppLog.Debug("ExcelNavigator.OpenWorksheet/Dead", ex);
                    _excel = null;
                }
            }
            _excel ??= Activator.CreateInstance(excelType)!;
            dynamic app = _excel;
            excel = app;
            app.Visible = true;

            OfficeAutomationSecurity.ApplyByUI(app, "ExcelNavigator.OpenWorksheet");

            foreach (dynamic wb in app.Workbooks)
            {
                if (string.Equals((string)wb.FullName, filePath, StringComparison.OrdinalIgnoreCase))
                { book = wb; break; }
            }
            book ??= app.Workbooks.Open(filePath);
            book.Activate();
        }
        catch (Exception ex)
        {
            AppLog.Debug("ExcelNavigator.OpenWorksheet/Open", ex);
            if (OfficeComErrors.IsTransient(ex)) failure = ExcelJumpResult.Busy;
            else _excel = null;
            return null;
        }

        try
        {
            dynamic ws = string.IsNullOrEmpty(sheetName) ? book.ActiveSheet : book.Worksheets[sheetName];
            if ((int)ws.Visible != XlSheetVisible)
            {
                hiddenSheet = true;
                return ws;
            }
            ws.Activate();
            return ws;
        }
        catch (Exception ex)
        {
            // The book is open but the sheet is gone or renamed: Excel stays on the book.
            AppLog.Debug("ExcelNavigator.OpenWorksheet/Sheet", ex);
            failure = OfficeComErrors.IsTransient(ex) ? ExcelJumpResult.Busy : ExcelJumpResult.OpenedNoJump;
            return null;
        }
    }

    /// <summary>Shows Excel (maximized if asked, else restored from minimized) and brings it to the front.</summary>
    private static void FinishForeground(dynamic excel, bool maximize)
    {
        excel.Visible = true;
        if (maximize)
            excel.WindowState = XlMaximized;
        else if ((int)excel.WindowState == XlMinimized)
            excel.WindowState = XlNormal;

        try
        {
            var hwnd = new IntPtr((int)excel.Hwnd);
            if (hwnd != IntPtr.Zero) SetForegroundWindow(hwnd);
        }
        catch (Exception ex)
        {
            AppLog.Debug("ExcelNavigator.FinishForeground", ex);
        }
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
