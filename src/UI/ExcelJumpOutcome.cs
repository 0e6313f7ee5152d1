/*
 * Pairs an Excel jump result with its accompanying settings request.
 */
using Sylavo.Core.Models;

namespace Sylavo.UI;

internal readonly record struct ExcelJumpOutcome(ExcelJumpResult Result, AppSettingRequest Request);
