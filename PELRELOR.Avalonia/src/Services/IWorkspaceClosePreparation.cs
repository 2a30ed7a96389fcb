/*
 * Declares a single awaitable step that prepares a workspace for closing.
 */
namespace PELRELOR.Avalonia.Services;

public interface IWorkspaceClosePreparation
{
    Task PrepareCloseAsync();
}
