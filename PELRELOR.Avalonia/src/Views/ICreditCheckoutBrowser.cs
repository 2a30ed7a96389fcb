/*
 * Declares a disposable browser contract that exposes a view control, navigation to a URI, and
 * events for navigation start, completion and popup requests.
 */
using Avalonia.Controls;

namespace PELRELOR.Avalonia.Views;

internal interface ICreditCheckoutBrowser : IDisposable
{
    Control View { get; }
    event EventHandler<CreditCheckoutNavigationEventArgs>? NavigationStarting;
    event EventHandler<CreditCheckoutCompletedEventArgs>? NavigationCompleted;
    event EventHandler<CreditCheckoutPopupEventArgs>? NewWindowRequested;
    void Navigate(Uri uri);
}
