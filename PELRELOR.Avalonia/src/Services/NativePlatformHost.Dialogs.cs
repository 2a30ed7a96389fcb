/*
 * Declares an async-disposable dialog with cancellable initialization and a close-request event.
 */
using Avalonia.Controls;

namespace PELRELOR.Avalonia.Services;

public interface IWorkspaceDialog : IAsyncDisposable
{
    event EventHandler CloseRequested;

    Task InitializeAsync(CancellationToken cancellationToken = default);
}
