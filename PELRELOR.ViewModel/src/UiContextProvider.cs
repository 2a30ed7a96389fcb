/*
 * Holds the process-wide UI dispatcher, and the UI host must call Initialize before Current is
 * read, or Current throws. Volatile access makes a replacement visible to other threads.
 */
using PELRELOR.Contracts.UI;

namespace PELRELOR.ViewModel;

/// <summary>
/// Provides access to the application UI thread dispatcher.
/// </summary>
public static class UiContextProvider
{
    private static IUiDispatcher? _current;

    public static IUiDispatcher Current
        => Volatile.Read(ref _current)
            ?? throw new InvalidOperationException("The UI host must initialize its dispatcher before creating ViewModels.");

    public static void Initialize(IUiDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        Volatile.Write(ref _current, dispatcher);
    }
}
