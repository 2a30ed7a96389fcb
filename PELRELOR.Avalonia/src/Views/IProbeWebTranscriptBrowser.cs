/*
 * Declares a disposable transcript browser with navigation, script execution, navigation and
 * new-window events, string messages, adapter create and destroy notifications, and a reparenting
 * scope returned as IDisposable.
 */
using Avalonia.Controls;

namespace PELRELOR.Avalonia.Views;

internal interface IProbeWebTranscriptBrowser : IDisposable
{
    Control View { get; }
    bool IsCreated { get; }
    Uri? Source { get; }
    bool CancelsNavigationReliably { get; }
    event EventHandler<ProbeBrowserNavigationStartingEventArgs>? NavigationStarting;
    event EventHandler<ProbeBrowserNavigationCompletedEventArgs>? NavigationCompleted;
    event EventHandler<ProbeBrowserNewWindowEventArgs>? NewWindowRequested;
    event Action<string>? MessageReceived;
    event Action? AdapterCreated;
    event Action? AdapterDestroyed;
    void Navigate(Uri uri);
    Task ExecuteScriptAsync(string script);
    IDisposable BeginReparenting();
}
