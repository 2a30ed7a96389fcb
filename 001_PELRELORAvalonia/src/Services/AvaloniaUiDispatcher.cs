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

    public Task InvokeAsync(Func<Task> action) => Dispatcher.UIThread.InvokeAsync(action);
}
