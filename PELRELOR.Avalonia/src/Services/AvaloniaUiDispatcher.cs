using Avalonia.Threading;
using PELRELOR.Contracts.UI;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// <see cref="IUiDispatcher"/> on Avalonia's UI thread dispatcher.
/// </summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();

    public void Invoke(Action action) => Dispatcher.UIThread.Invoke(action);

    public void Post(Action action) => Dispatcher.UIThread.Post(action);

    /// <summary>
    /// On the UI thread the action runs at once, as the views' own code does: Avalonia completes an
    /// InvokeAsync task inside its dispatcher lock, so a caller resuming there (e.g. closing the
    /// window after shutdown) would deadlock with the render thread.
    /// </summary>
    public Task InvokeAsync(Func<Task> action) => CheckAccess() ? RunHere(action) : Dispatcher.UIThread.InvokeAsync(action);

    // A synchronous throw comes back as a faulted task, as from the dispatcher.
    private static async Task RunHere(Func<Task> action) => await action();
}
