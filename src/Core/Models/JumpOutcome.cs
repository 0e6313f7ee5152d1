namespace Sylavo.Core.Models;

/// <summary>
/// The result of a highlighted open: whether the file was opened and, when
/// it was not, the <see cref="Request" /> that says why.
/// </summary>
public readonly record struct JumpOutcome(bool Opened, AppSettingRequest Request = AppSettingRequest.None)
{
    /// <summary>
    /// Each check also requires Opened to be false, so an opened outcome never reads as busy, timed
    /// out or cancelled whatever Request holds.
    /// </summary>
    public bool IsBusy => !Opened && Request == AppSettingRequest.OfficeBusy;
    public bool IsTimedOut =>
        !Opened && Request == AppSettingRequest.LibreOfficeTimedOut;
    public bool IsCancelled =>
        !Opened && Request == AppSettingRequest.LibreOfficeCancelled;

    /// <summary>
    /// NotOpened carries no request, so none of the Is properties is true for it.
    /// </summary>
    public static readonly JumpOutcome NotOpened
        = new(false, AppSettingRequest.None);
    public static readonly JumpOutcome Busy
        = new(false, AppSettingRequest.OfficeBusy);
    public static readonly JumpOutcome TimedOut
        = new(false, AppSettingRequest.LibreOfficeTimedOut);
    public static readonly JumpOutcome Cancelled
        = new(false, AppSettingRequest.LibreOfficeCancelled);
}
