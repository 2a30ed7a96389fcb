/*
 * Loads and saves the list of sender workspace entries asynchronously, with optional cancellation.
 */
namespace PELRELOR.ViewModel.ToolWindowViewModel;

public interface ISenderWorkspaceStore
{
    Task<SenderWorkspaceLoadResult> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(IReadOnlyList<SenderWorkspaceEntry> entries, CancellationToken cancellationToken = default);
}
