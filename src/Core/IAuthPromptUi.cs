/*
 * UI hook for authentication: Begin takes a cancel callback and returns a disposable scope.
 */
namespace Sylavo.Core;

public interface IAuthPromptUi
{
    IDisposable Begin(Action cancelAuth, string? accountEmail = null);
}
