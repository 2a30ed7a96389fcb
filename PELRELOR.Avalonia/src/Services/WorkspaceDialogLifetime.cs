using Avalonia.Controls;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Ties a workspace dialog's asynchronous work to its window: every way of closing (the dialog's
/// own request, the window's close button, the host) first disposes the dialog and only then lets
/// the window close.
/// </summary>
internal sealed class WorkspaceDialogLifetime
{
    private readonly Window _window;
    private readonly IWorkspaceDialog _dialog;
    private readonly Action<Exception> _reportError;
    private readonly CancellationTokenSource _initialization = new();
    private Task? _closing;
    private bool _released;

    internal WorkspaceDialogLifetime(Window window, IWorkspaceDialog dialog, Action<Exception> reportError)
    {
        _window = window;
        _dialog = dialog;
        _reportError = reportError;
    }

    /// <summary>True from the first close request on.</summary>
    internal bool IsClosing => _closing is not null;

    /// <summary>True once the dialog is disposed and its window closed.</summary>
    internal bool IsCleanupCompleted { get; private set; }

    /// <summary>The dialog content is the dialog itself.</summary>
    internal bool Owns(Control content) => ReferenceEquals(content, _dialog);

    /// <summary>
    /// Starts listening for close requests and initializes the dialog. A close during
    /// initialization cancels it, and that cancellation is not an error.
    /// </summary>
    internal async Task InitializeAsync()
    {
        _dialog.CloseRequested += OnCloseRequested;
        _window.Closing += OnWindowClosing;
        try
        {
            await _dialog.InitializeAsync(_initialization.Token);
        }
        catch (OperationCanceledException) when (_initialization.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Disposes the dialog, then closes the window. Every caller gets the same close; after a
    /// failure the next call tries again.
    /// </summary>
    internal Task CloseAsync()
    {
        if (_closing is null || _closing.IsFaulted || _closing.IsCanceled)
            _closing = CloseCoreAsync();
        return _closing;
    }

    private async Task CloseCoreAsync()
    {
        _initialization.Cancel();
        _dialog.CloseRequested -= OnCloseRequested;
        await _dialog.DisposeAsync();
        _released = true;
        _window.Closing -= OnWindowClosing;
        if (_window.PlatformImpl is not null)
            _window.Close();
        IsCleanupCompleted = true;
    }

    private void OnCloseRequested(object? sender, EventArgs e) => _ = ObserveAsync(CloseAsync());

    /// <summary>The window stays open until the dialog's work has been disposed.</summary>
    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_released) return;
        e.Cancel = true;
        _ = ObserveAsync(CloseAsync());
    }

    private async Task ObserveAsync(Task close)
    {
        try { await close; }
        catch (Exception error) { _reportError(error); }
    }
}
